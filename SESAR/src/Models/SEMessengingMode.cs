/*
 * Lists an instance's working modes: none, send, receive, or both.
 */
namespace SESAR.Models
{
    public enum SEMessengingMode
    {
        None,
        Send,
        Receive,
        SendAndReceived
    }
}
