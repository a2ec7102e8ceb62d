namespace VD.Core.Tasks
{
    /// <summary>
    /// Authors files into a DVD-Video disc or image. Its members and Run are written by the
    /// burning issue (with TaskManager.AddBurningTask); members that XmlSerializer cannot write
    /// are marked [XmlIgnore] there.
    /// </summary>
    public partial class BurningTask : Task
    {
    }
}
