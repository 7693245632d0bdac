/*
 * Defines the handler signature for asynchronous event status updates, which carry
 * AsyncEventStatusArgs.
 */
namespace LanleTix
{
    public partial class Sdk
    {
        public delegate void AsyncEventStatusUpdate(object sender, AsyncEventStatusArgs e);
    }
}
