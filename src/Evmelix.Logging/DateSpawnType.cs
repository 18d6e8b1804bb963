namespace Evmelix.Logging
{
    /// <summary>
    /// DateSpawnType
    /// </summary>
    public enum DateSpawnType : int
    {
        /// <summary>(No date in file names) None</summary>
        None = 0,
        /// <summary>(File for each day, same directory) File</summary>
        File = 1,
        /// <summary>(Rotate via Directories) Directory</summary>
        Directory = 2
    }
}
