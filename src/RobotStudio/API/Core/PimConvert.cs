namespace RobotStudio.API.Core
{
    /// <summary>How a persistent value is converted when an older document is read.</summary>
    public enum PimConvert
    {
        /// <summary>No conversion asked for; what a [Persistent] field gets when it sets nothing.</summary>
        Default = 0,
        /// <summary>A length stored in millimetres by version 1 documents, read as metres.</summary>
        ConvertLength,
        /// <summary>Turns conversion off for the property and everything read inside it.</summary>
        NoConversion,
    }
}
