namespace ATADevices
{
    /// <summary>
    /// The bridge's DMA transfer modes, as SET FEATURES "set transfer mode" codes (multiword DMA 20h+n, UDMA 40h+n).
    /// </summary>
    public enum UsbTransferMode : byte
    {
        UTM_NO_TRANSFER = 0x00,
        UTM_DMA_MODE_0 = 0x20,
        UTM_DMA_MODE_1 = 0x21,
        UTM_DMA_MODE_2 = 0x22,
        UTM_UDMA_MODE_0 = 0x40,
        UTM_UDMA_MODE_1 = 0x41,
        UTM_UDMA_MODE_2 = 0x42
    }
}
