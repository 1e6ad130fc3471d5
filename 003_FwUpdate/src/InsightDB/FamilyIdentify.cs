namespace InsightDB
{
    /// <summary>
    /// The drive family an ATA device was identified as (the main window keeps one per device).
    /// </summary>
    public class FamilyIdentify
    {
    }
}
