/*
 * Declares ConnectionInfo as an empty class with no fields or behaviour.
 */
namespace ZalriVio.RemoteControl.Contract
{
    public class ConnectionInfo
    {
    }
}
