/*
 * Declares RemoteControlParams as an empty class with no fields or behaviour.
 */
namespace ZalriVio.RemoteControl.RCAgent
{
    public class RemoteControlParams
    {
    }
}
