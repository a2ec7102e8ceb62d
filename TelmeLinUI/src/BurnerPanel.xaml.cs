/*
 * Collects video files into a burn list and queues a task that writes them either to a disc
 * recorder or to an image file. Files come from drag and drop or from AddFile and are kept in
 * burnItems, which backs lvFiles; the list view is sorted by each item's OrderIndex. Each item
 * reports its length through VideoLengthEvaluated, and EstimateDVDLength then renumbers OrderIndex
 * from 0 and sets EstimatedDVDSize. UpdateMediaCapacity sets pbDVDSize.Maximum from the selected
 * device, and the size estimate is compared against that maximum. The context-menu handlers
 * reorder the list by rewriting OrderIndex values and refreshing the sorted view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WPFLocalization;
using Forms = System.Windows.Forms;
using System.Text.RegularExpressions;

using VD.Core.Common;
using VD.Core.DVDBurning;
using VD.Core.Tasks;
using NLog;

namespace TelmeLin.UI
{
    public partial class BurnerPanel : UserControl
    {
        /// <summary>
        /// Used with Regex.IsMatch, this pattern takes a title made only of capital letters,
        /// digits and underscores.
        /// </summary>
        private const string DISCTITLE_REGEX = @"^[0-9A-Z_]+$";
        /// <summary>
        /// Brushes are static, so every panel instance shares them; the green one marks an estimate
        /// below capacity.
        /// </summary>
        private static SolidColorBrush normalDVDSizeBrush = new SolidColorBrush(Color.FromRgb(106, 207, 54));
        private static SolidColorBrush oversizedDVDSizeBrush = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Only the Copy effect is ever offered to a drag source, so a source that allows only Move
        /// gets None.
        /// </summary>
        private static System.Windows.DragDropEffects dropEffect = System.Windows.DragDropEffects.Copy;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the already scaled size, that is the total video length multiplied by 627200, not
        /// the raw length.
        /// </summary>
        private double estimatedDVDSize;
        /// <summary>
        /// Backing collection of lvFiles; adding or removing items here updates the list, while
        /// lvFiles.Items is the sorted view over it.
        /// </summary>
        private ObservableCollection<BurnItem> burnItems = new ObservableCollection<BurnItem>();

        public BurnerPanel()
        {
            logger.Trace("BurnerPanel");

            this.InitializeComponent();

            // An exception while listing the devices is logged, so the panel can open with no
            // devices listed; the count check below then leaves nothing selected.
            this.lvFiles.ItemsSource = this.burnItems;
            try
            {
                this.cbDevices.ItemsSource = BurningManager.Instance.BurningDevices;
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to list burning devices", ex);
            }

            // With no devices SelectedIndex stays at -1, so UpdateMediaCapacity and IsValid both
            // see no selection.
            if (this.cbDevices.Items.Count > 0)
            {
                this.cbDevices.SelectedIndex = 0;
            }
        }

        private void btnBurn_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBurn_Click");
            try
            {
                // Refreshes the capacity before the drive check so the disc state is queried for
                // the device now selected; this may show the IncompatibleDisk notice before any
                // other check.
                UpdateMediaCapacity();

                // Disables the inputs while the checks and dialogs run; the finally block
                // re-enables them on every return path, including the two early returns below.
                LockForm();

                // isDriveReady reads the selected device, so it is asked only when one is selected;
                // with none, IsValid refuses the burn.
                if (cbDevices.SelectedItem != null && this.isDriveReady == false)
                {
                    MessageBox.Show(LocExtension.GetString("InsertDVD"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (this.IsValid == false)
                {
                    MessageBox.Show(LocExtension.GetString("BurnFormNotValid"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Files are taken from lvFiles.Items, the view sorted by OrderIndex, so the task
                // receives them in the order shown in the list and not in the order they were
                // added.
                IList<string> sourceFiles = new List<string>();
                foreach (BurnItem item in lvFiles.Items)
                {
                    sourceFiles.Add(item.FileName);
                }

                BurningDevice outputDevice = (BurningDevice)cbDevices.SelectedItem;

                // A device whose DriveLetter is '_' stands for the image-file target; any other
                // letter is a real recorder and gets the device with no output path.
                if (outputDevice.DriveLetter != '_')
                {
                    //Write to disc
                    TaskManager.Instance.AddBurningTask(
                        txtDiscTitle.Text,
                        sourceFiles,
                        outputDevice,
                        null,
                        (rbVideoFormatPAL.IsChecked == true) ? VideoFormat.PAL : VideoFormat.NTSC);
                }
                else
                {
                    //Create image file
                    System.Windows.Forms.SaveFileDialog outFile = new Forms.SaveFileDialog();
                    outFile.Title = LocExtension.GetString("SaveImageDialogTitle");
                    outFile.DefaultExt = ".iso";
                    outFile.AddExtension = true;
                    outFile.Filter = LocExtension.GetString("ImageFilesFilter"); ;

                    // If the save dialog is cancelled, no task is queued and the form is just
                    // unlocked.
                    if (outFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // For an image the device argument is null and the chosen file name is the
                        // output; the video format follows the PAL radio button, and anything
                        // else, including an unset button, gives NTSC.
                        TaskManager.Instance.AddBurningTask(
                            txtDiscTitle.Text,
                            sourceFiles,
                            null,
                            outFile.FileName,
                            (rbVideoFormatPAL.IsChecked == true) ? VideoFormat.PAL : VideoFormat.NTSC);
                    }
                }
            }
            finally
            {
                UnlockForm();
            }
        }

        /// <summary>
        /// Queries the recorder again on every read. The drive counts as ready if the media is
        /// compatible, if less than 2129920 bytes are used, or if there are no sessions and no tracks on it.
        /// </summary>
        private bool isDriveReady
        {
            get
            {
                long free, used;
                bool isCompatible;

                int sessions, tracks;

                // The cast assumes an item is selected; btnBurn_Click only reads this property
                // after checking SelectedItem.
                BurningManager.Instance.GetMediaCapacity(((BurningDevice)cbDevices.SelectedItem).UniqueRecorderId, out free, out used, out isCompatible, out sessions, out tracks);

                // Example: incompatible media with 3000000 bytes used and one session gives false,
                // so the InsertDVD warning is shown; the same media with 1000 bytes used gives
                // true.
                return isCompatible || (used < 2129920 || ((sessions == 0) && (tracks < 1)));
            }
        }

        private bool IsValid
        {
            get
            {
                logger.Trace("IsValid GET");
                // The conditions short-circuit left to right, so the regex only runs on a
                // non-empty title; lower-case input normally never reaches it because
                // txtDiscTitle_TextChanged upper-cases it.
                return
                string.IsNullOrEmpty(txtDiscTitle.Text) == false && //Title not empty and valid
                Regex.IsMatch(txtDiscTitle.Text, DISCTITLE_REGEX) &&
                lvFiles.Items.Count > 0 && //At least one file to be burned
                cbDevices.Items.Count > 0 && //At least one burning device exists
                cbDevices.SelectedItem != null;
            }
        }

        private void LockForm()
        {
            logger.Trace("LockForm");
            ChangeFormState(true);
        }

        private void UnlockForm()
        {
            logger.Trace("UnlockForm");
            ChangeFormState(false);
        }

        /// <summary>
        /// Only the title box, file list and device box are toggled; the burn button and the video
        /// format buttons keep their state.
        /// </summary>
        private void ChangeFormState(bool isLocked)
        {
            logger.Trace("ChangeFormState");
            txtDiscTitle.IsEnabled = !isLocked;
            lvFiles.IsEnabled = !isLocked;
            cbDevices.IsEnabled = !isLocked;
        }

        private void lvFiles_Drop(object sender, System.Windows.DragEventArgs e)
        {
            logger.Trace("lvFiles_Drop");

            // Drops that carry no file list get None, so AcceptFileDrop is not reached for them.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                //for these effects see MSDN documentation of DragEventArgs.Effects
                e.Effects = e.AllowedEffects & dropEffect;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            // The helper is told the final effect before the files are added, for all drops
            // including refused ones.
            System.Windows.DropTargetHelper.Drop(e.Data,
               e.GetPosition(this),
               e.Effects);
            // Only a drop resolved to Copy adds files; with the mask above this means a FileDrop
            // from a source that allowed copying.
            if (e.Effects == System.Windows.DragDropEffects.Copy)
            {
                AcceptFileDrop(e.Data);
            }

            // Marking the event handled keeps the drop from reaching parent elements.
            e.Handled = true;

        }

        private void lvFiles_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            logger.Trace("lvFiles_DragEnter");

            // The helper is given the hosting window, found from this control.
            Window parentWindow = UIHelper.GetParentWindow(this); // window class

            // Both branches notify the helper; they differ only in the effect passed, which is
            // Copy or None as in lvFiles_Drop.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = e.AllowedEffects & dropEffect;
                System.Windows.DropTargetHelper.DragEnter(parentWindow, e.Data,
                  e.GetPosition(this), e.Effects);
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
                System.Windows.DropTargetHelper.DragEnter(parentWindow, e.Data,
                  e.GetPosition(this), e.Effects);
            }
            e.Handled = true;


        }

        private void lvFiles_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            logger.Trace("lvFiles_DragOver");

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = e.AllowedEffects & dropEffect;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            // Recomputes the effect on each move so the cursor matches what lvFiles_Drop will
            // later accept.
            System.Windows.DropTargetHelper.DragOver(e.GetPosition(this), e.Effects);
            e.Handled = true;


        }

        private void lvFiles_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            logger.Trace("lvFiles_DragLeave");

            // Tells the helper the drag has left so it can end the feedback started in
            // lvFiles_DragEnter.
            System.Windows.DropTargetHelper.DragLeave(e.Data);
            e.Handled = true;

        }


        private void AcceptFileDrop(System.Windows.IDataObject data)
        {
            logger.Trace("AcceptFileDrop");

            if (data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // A payload that is not a string array gives null and is ignored.
                string[] files = data.GetData(System.Windows.DataFormats.FileDrop) as string[];

                if (files != null)
                {
                    foreach (string f in files)
                    {
                        // Each dropped path goes through AddFile on its own, so one missing or
                        // unsupported file shows its own message and the rest are still added.
                        AddFile(f);
                    }
                }

            }
        }

        private void txtDiscTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            logger.Trace("txtDiscTitle_TextChanged");

            // An empty title is left as it is; otherwise letters are upper-cased so typed titles
            // can match DISCTITLE_REGEX, while characters such as spaces stay and still fail it.
            if (!string.IsNullOrEmpty(txtDiscTitle.Text))
            {

                // Assigning Text moves the caret, so its position is saved and restored to keep
                // typing in place.
                int cursor = txtDiscTitle.CaretIndex;
                txtDiscTitle.Text = txtDiscTitle.Text.ToUpper();
                txtDiscTitle.CaretIndex = cursor;
            }
        }

        private double EstimatedDVDSize
        {
            get
            {
                logger.Trace("EstimatedDVDSize GET");
                return estimatedDVDSize;
            }
            set
            {
                logger.Trace("EstimatedDVDSize SET");
                // The incoming value is a total video length and is scaled on the way in; the
                // getter returns the scaled value. Example: a length of 10 gives 6272000.
                estimatedDVDSize = value * 627200;

                // Example: with a Maximum of 5000000, a scaled size of 6272000 pins the bar at
                // 5000000 and turns it red; below the maximum the bar shows the size in green.
                if (estimatedDVDSize >= pbDVDSize.Maximum)
                {
                    pbDVDSize.Value = pbDVDSize.Maximum;
                    pbDVDSize.Foreground = oversizedDVDSizeBrush;
                }
                else
                {
                    pbDVDSize.Value = estimatedDVDSize;
                    pbDVDSize.Foreground = normalDVDSizeBrush;
                }
                // Shows the estimate and the capacity side by side, both truncated to whole bytes
                // before formatting.
                txtMediaSize.Text = string.Format("{0} / {1}", ByteFormatter.ToString((long)estimatedDVDSize), ByteFormatter.ToString((long)pbDVDSize.Maximum));
            }
        }

        /// <summary>
        /// Sets the disc maximum to free + used for the selected recorder, or to a DVD's capacity for
        /// the image file. With no selection the maximum stays at its last value.
        /// </summary>
        private void UpdateMediaCapacity()
        {
            if (cbDevices.SelectedItem != null)
            {

                long free;
                long used;
                int sessions = 0;
                int tracks = 0;
                bool isCompatible;
                BurningDevice device = (BurningDevice)cbDevices.SelectedItem;
                // An empty recorder id marks the image-file target, whose capacity is the fixed
                // BurningManager.ImageCapacity with nothing used.
                if (!string.IsNullOrEmpty(device.UniqueRecorderId))
                {
                    BurningManager.Instance.GetMediaCapacity(device.UniqueRecorderId, out free, out used, out isCompatible, out sessions, out tracks);
                }
                else
                {
                    //Create image file
                    free = BurningManager.ImageCapacity;
                    used = 0;
                    // For the image target used is 0 and sessions and tracks stay 0, so the notice
                    // below is never shown for it despite isCompatible being false.
                    isCompatible = false;
                }

                // Example: incompatible media with one session shows the IncompatibleDisk notice;
                // the notice only informs and does not block the burn.
                if ((used > 2129920 || sessions > 0 || tracks > 1) && isCompatible == false)
                {
                    MessageBox.Show(LocExtension.GetString("IncompatibleDisk"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Capacity is the whole medium, free plus used, and the size bar and text are
                // measured against it.
                pbDVDSize.Maximum = free + used;
            }
        }


        public void AddFile(string fileName)
        {
            logger.Trace("AddFile fileName=" + fileName);
            // Capacity is refreshed on each added file so the estimate that follows compares
            // against the current device.
            UpdateMediaCapacity();

            // Null or empty names are skipped silently, with no message.
            if (!string.IsNullOrEmpty(fileName))
            {
                if (!File.Exists(fileName))
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FileNotFound"),
                        Path.GetFileName(fileName)), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The sort by OrderIndex is set up again each time the list is empty, before the
                // first item is added, and replaces any other sort on the view.
                if (lvFiles.Items.Count == 0)
                {
                    lvFiles.Items.SortDescriptions.Clear();
                    lvFiles.Items.SortDescriptions.Add(new SortDescription("OrderIndex", ListSortDirection.Ascending));

                }

                // Matching is done on the extension with its dot, as Path.GetExtension returns it.
                if (BurnItem.SupportedVideoFileExtensions.Contains(Path.GetExtension(fileName)))
                {
                    var newItem = new BurnItem(fileName);

                    // The handler removes zero-length items and recomputes the estimate, so the
                    // size is updated once the item reports its length.
                    newItem.VideoLengthEvaluated += new EventHandler<VideoLengthEvaluatedEventArgs>(newItem_VideoLengthEvaluated);
                    // The new item is numbered after the existing ones: with 3 items it gets
                    // OrderIndex 3 and sorts last.
                    newItem.OrderIndex = lvFiles.Items.Count;
                    burnItems.Add(newItem);

                    double length = newItem.VideoLength;
                }
                else
                {
                    MessageBox.Show(string.Format(LocExtension.GetString("FileFormatCantBeBurned"),
                        Path.GetFileName(fileName)), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);

                }
            }
        }

        void newItem_VideoLengthEvaluated(object sender, VideoLengthEvaluatedEventArgs e)
        {
            logger.Trace("newItem_VideoLengthEvaluated");

            // A length of 0 means the file cannot be used, so the item is dropped after the
            // message and the estimate is recomputed without it.
            if (e.EveluatedLength == 0)
            {
                BurnItem failedItem = (BurnItem)sender;
                MessageBox.Show(string.Format(LocExtension.GetString("InvalidVideoFileLength"),
                    Path.GetFileName(Path.GetFileName(failedItem.FileName))), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);

                burnItems.Remove(failedItem);
            }

            // Runs for every report, success or failure, so the estimate and the empty-list
            // warning follow each change.
            EstimateDVDLength();
        }

        private void EstimateDVDLength()
        {
            logger.Trace("EstimateDVDLength");
            try
            {
                lock (lvFiles.Items)
                {
                    double totalLength = 0;
                    int idx = 0;
                    // Walks the sorted view, so renumbering keeps the shown order and closes gaps
                    // left by removals; the indices are always 0 to Count - 1 afterwards, which
                    // the move up and down handlers rely on.
                    foreach (BurnItem item in lvFiles.Items)
                    {
                        item.OrderIndex = idx;
                        totalLength += item.VideoLength;
                        idx++;
                    }

                    // Passes the raw total; the setter scales it and updates the bar and size
                    // text.
                    EstimatedDVDSize = totalLength;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the warning state below is updated either way.
                logger.TraceException("EstimateDVDLength Error", ex);
            }
            this.UpdateMessageState();
        }


        private void MenuContextItem_Open(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItem_Open");

            try
            {
                object selectedItem = lvFiles.SelectedItem;
                if (selectedItem != null)
                {
                    // Starting the file path opens it with the shell's default program; any
                    // failure, including no association, shows UnableToPlayFile.
                    Process.Start(((BurnItem)selectedItem).FileName);
                }
            }
            catch
            {
                MessageBox.Show(LocExtension.GetString("UnableToPlayFile"), LocExtension.GetString("ApplicationName"));
            }
        }

        private void MenuContextItemOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemOpenFolder_Click");

            var fileItem = lvFiles.SelectedItem as BurnItem;
            if (fileItem != null)
            {
                Process fileprocess = new System.Diagnostics.Process();

                fileprocess.StartInfo.FileName = "explorer.exe";
                // The /select switch opens the containing folder with the file highlighted; the
                // path is quoted so names with spaces stay one argument.
                fileprocess.StartInfo.Arguments = @"/select,""" + fileItem.FileName + @"""";
                fileprocess.Start();
                fileprocess.Dispose();

            }
        }


        private void MenuContextItemDelete_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemDelete_Click");


            DeleteSelectedItems();
        }

        private void DeleteSelectedItems()
        {
            logger.Trace("MenuContextItemDelete_Click");
            lock (lvFiles.Items)
            {
                BurnItem[] items = new BurnItem[lvFiles.SelectedItems.Count];
                // The selection is copied first because removing items changes SelectedItems while
                // it would be enumerated.
                lvFiles.SelectedItems.CopyTo(items, 0);


                foreach (BurnItem item in items)
                {
                    burnItems.Remove(item);
                }
            }

            // Renumbers the remaining items and recomputes the size after the removal.
            EstimateDVDLength();
        }

        private void UpdateMessageState()
        {
            // The warning is visible only while the list is empty.
            txtWarning.Visibility = (lvFiles.Items.Count > 0) ? Visibility.Hidden : Visibility.Visible;

        }

        private void MenuContextItemPriorityTop_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityTop_Click");

            int selectedItemsCount = lvFiles.SelectedItems.Count;

            if (selectedItemsCount > 0)
            {
                lock (lvFiles.Items)
                {
                    // Unselected items are numbered from the selection count on, after the
                    // selected ones.
                    int itemIndex = selectedItemsCount;

                    foreach (BurnItem item in lvFiles.Items)
                    {
                        if (lvFiles.SelectedItems.Contains(item))
                        {
                            // Selected items take their position in SelectedItems, which follows
                            // the order they were selected. Example: items A,B,C,D with C then A
                            // selected give C 0, A 1, B 2, D 3.
                            item.OrderIndex = lvFiles.SelectedItems.IndexOf(item);
                        }
                        else
                        {
                            item.OrderIndex = itemIndex;
                            itemIndex++;
                        }

                    }
                }
            }

            // Refreshing makes the view sort again by the new OrderIndex values.
            CollectionViewSource.GetDefaultView(lvFiles.ItemsSource).Refresh();



        }

        private void MenuContextItemPriorityLow_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityLow_Click");

            int selectedItemsCount = lvFiles.SelectedItems.Count;

            if (selectedItemsCount > 0)
            {
                lock (lvFiles.Items)
                {
                    int itemIndex = 0;
                    // Selected items are numbered from Count minus the selection count on, so they
                    // fill the last places. Example: four items with only B selected give A 0, C
                    // 1, D 2, B 3.
                    int orderIndex = lvFiles.Items.Count -
                        lvFiles.SelectedItems.Count;

                    foreach (BurnItem item in lvFiles.Items)
                    {
                        if (lvFiles.SelectedItems.Contains(item))
                        {
                            item.OrderIndex = orderIndex + lvFiles.SelectedItems.IndexOf(item);
                        }
                        else
                        {
                            item.OrderIndex = itemIndex;
                            itemIndex++;
                        }

                    }
                }
            }

            CollectionViewSource.GetDefaultView(lvFiles.ItemsSource).Refresh();
        }

        private void MenuContextItemPriorityUp_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityUp_Click");

            int selectedItemsCount = lvFiles.SelectedItems.Count;

            if (selectedItemsCount > 0)
            {
                lock (lvFiles.Items)
                {
                    // Each selected item swaps places with the item just above it; an item already
                    // at index 0 is left there.
                    for (int i = 0; i < selectedItemsCount; i++)
                    {
                        BurnItem item = (BurnItem)lvFiles.SelectedItems[i];
                        if (item.OrderIndex > 0)
                        {
                            // Uses the view position as an OrderIndex, which holds because the
                            // view is sorted by OrderIndex and the indices run from 0 with no
                            // gaps.
                            BurnItem prevItem = (BurnItem)lvFiles.Items[item.OrderIndex - 1];
                            item.OrderIndex -= 1;
                            prevItem.OrderIndex += 1;

                            // The view is refreshed after each swap so the next lookup by position
                            // sees the new order.
                            CollectionViewSource.GetDefaultView(lvFiles.ItemsSource).Refresh();
                        }
                    }
                }
            }

        }

        private void MenuContextItemPriorityDown_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("MenuContextItemPriorityDown_Click");

            int selectedItemsCount = lvFiles.SelectedItems.Count;
            // The last index is read once before any swap; swapping does not change the count.
            int lastItemInvdex = lvFiles.Items.Count - 1;

            if (selectedItemsCount > 0)
            {
                lock (lvFiles.Items)
                {
                    // Walks the selection from its end, the mirror of moving up; an item already
                    // last is left in place.
                    for (int i = selectedItemsCount - 1; i >= 0; i--)
                    {
                        BurnItem item = (BurnItem)lvFiles.SelectedItems[i];

                        if (item.OrderIndex < lastItemInvdex)
                        {
                            // Example: an item at 1 in a list of 3 swaps with the item at 2, so
                            // they end at 2 and 1.
                            BurnItem nextItem = (BurnItem)lvFiles.Items[item.OrderIndex + 1];
                            item.OrderIndex += 1;
                            nextItem.OrderIndex -= 1;

                            CollectionViewSource.GetDefaultView(lvFiles.ItemsSource).Refresh();
                        }
                    }
                }
            }
        }

        private void lvFiles_KeyDown(object sender, KeyEventArgs e)
        {
            logger.Trace("lvFiles_KeyDown");
            // Delete removes all selected items at once, the same as the context menu.
            if (e.Key == Key.Delete)
            {
                DeleteSelectedItems();
            }
        }

        private void cbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the capacity, and the bar maximum, in step with the chosen recorder or image
            // target.
            this.UpdateMediaCapacity();
        }
    }
}
