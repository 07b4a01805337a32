/*
 * Shape of a status and message reply from the tracking service.
 */
namespace Quavodor.Common.Quavodor
{
    internal class QuavodorResponse
    {
        public string status { get; set; }
        public string message { get; set; }
    }
}
