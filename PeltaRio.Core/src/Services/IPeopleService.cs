using System.Threading.Tasks;
using PeltaRio.Core.Models.People;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface for handling Dranorel People functionality.
    /// </summary>
    public interface IPeopleService
    {
        /// <summary>
        /// Gets information about the current user.
        /// </summary>
        /// <returns>Information about the current user.</returns>
        Task<PersonGetInfoResponse> GetUserInfoAsync();
    }
}
