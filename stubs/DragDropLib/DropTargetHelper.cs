// Plain stand-in for DragDropLib's DropTargetHelper, which draws the Windows shell's drag image
// over a drop target. There is no shell drag image here, so the calls draw nothing.
namespace System.Windows
{
    /// <summary>
    /// The shell drag-image helper.
    /// </summary>
    public static class DropTargetHelper
    {
        public static void DragEnter(Window window, IDataObject data, Point cursorOffset, DragDropEffects effect)
        {
        }

        public static void DragOver(Point cursorOffset, DragDropEffects effect)
        {
        }

        public static void DragLeave(IDataObject data)
        {
        }

        public static void Drop(IDataObject data, Point cursorOffset, DragDropEffects effect)
        {
        }
    }
}
