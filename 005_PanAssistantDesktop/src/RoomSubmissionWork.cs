/*
 * Holds one room submission's receipt, order, grid cell values, existing grid row and upstream
 * result as plain mutable fields.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed class RoomSubmissionWork
    {
        public RoomReceipt Receipt;
        public RoomOrder Order;
        public object[] Cells;
        public DataGridViewRow ExistingRow;
        public UpstreamSubmissionResult Result;
    }
}
