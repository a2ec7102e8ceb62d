namespace VD.Core.DVDBurning
{
    /// <summary>
    /// A recorder drive, or the image pseudo-device (drive letter '_') that writes an ISO file.
    /// </summary>
    public class BurningDevice
    {
        public BurningDevice(string uniqueRecorderId, char driveLetter, string description)
        {
            this.UniqueRecorderId = uniqueRecorderId;
            this.DriveLetter = driveLetter;
            this.Description = description;
        }

        /// <summary>
        /// The recorder's id; empty for the image pseudo-device.
        /// </summary>
        public string UniqueRecorderId { get; private set; }

        /// <summary>
        /// The drive letter; '_' for the image pseudo-device.
        /// </summary>
        public char DriveLetter { get; private set; }

        public string Description { get; private set; }

        public override string ToString()
        {
            return string.Format("({0}:) - {1}", this.DriveLetter, this.Description);
        }
    }
}
