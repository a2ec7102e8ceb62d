namespace VD.Core.Tasks
{
    /// <summary>
    /// Authors files into a DVD-Video disc or image. Its members and Run are in
    /// BurningTask.Work.cs; TaskManager.AddBurningTask queues it.
    /// </summary>
    public partial class BurningTask : Task
    {
    }
}
