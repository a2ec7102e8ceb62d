namespace VD.Core.DVDBurning
{
    /// <summary>
    /// The TV standard a DVD-Video disc is authored for.
    /// </summary>
    public enum VideoFormat
    {
        PAL,
        NTSC
    }
}
