/*
 * Sends plain messages built from raw content and addresses, and templated messages whose send
 * reports success as a bool.
 */
using Models.Requests;

namespace Services
{
    public interface ICommunicationService
    {
        public Task SendSimpleCommunication(string emailContent, string subject, string from, string to);
        Task<bool> SendTemplatedCommunication(TemplatedCommunicationRequest request);
    }
}
