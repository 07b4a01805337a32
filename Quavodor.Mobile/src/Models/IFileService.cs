/*
 * Declares an asynchronous save of CSV text under a given file name.
 */
using System.Threading.Tasks;

namespace Quavodor.Mobile.Models
{
    public interface IFileService
    {
        Task SaveCSV(string name, string data);
    }
}
