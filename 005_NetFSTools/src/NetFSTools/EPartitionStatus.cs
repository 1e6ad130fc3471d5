namespace NetFSTools
{
    /// <summary>
    /// How sure the partition finder is of a partition, from least to most.
    /// </summary>
    public enum EPartitionStatus
    {
        /// <summary>
        /// Poor is 0, the default of an unset field.
        /// </summary>
        Poor,
        Average,
        LooksGood,
        Good
    }
}
