// Stand-in for the maker's MVVM framework: receives errors of commands and fire-and-forget tasks.
using System;
using System.Threading.Tasks;

namespace CDE.MVVM.Command
{
    public interface IErrorHandler
    {
        Task HandleErrorAsync(Exception ex);
    }
}
