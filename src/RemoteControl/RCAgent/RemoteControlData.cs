/*
 * Pairs a remote-control session's parameters with its connection information.
 */
namespace ZalriVio.RemoteControl.RCAgent
{
    public class RemoteControlData
    {
        public RemoteControlParams Parameters { get; set; }

        public Contract.ConnectionInfo ConnectionInfo { get; set; }
    }
}
