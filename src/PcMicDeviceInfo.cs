namespace SchoolBellSystem
{
    /// <summary>PC 版采集设备项：Index 为设备编号，Name 用于日志与 UI 显示。</summary>
    public class PcMicDeviceInfo
    {
        /// <summary>
        /// Properties start as 0 and null until set; nothing here validates them.
        /// </summary>
        public PcMicDeviceInfo() { }
        public int Index { get; set; }
        public string Name { get; set; }
    }
}
