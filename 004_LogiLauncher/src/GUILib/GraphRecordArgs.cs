using System;
using System.Windows.Forms;

namespace GUILib
{
    /// <summary>
    /// A click on the scan graph: the button and the block under the pointer (its LBA and read time).
    /// </summary>
    public class GraphRecordArgs : EventArgs
    {
        public GraphRecordArgs(MouseButtons button, long lba, int timeoutMs)
        {
            Button = button;
            Lba = lba;
            Timeout = timeoutMs;
        }

        public MouseButtons Button { get; private set; }
        public long Lba { get; private set; }
        public int Timeout { get; private set; }
    }
}
