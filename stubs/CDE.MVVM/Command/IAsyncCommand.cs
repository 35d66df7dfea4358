// Stand-in for the maker's MVVM framework: commands that run a task.
using System.Threading.Tasks;
using System.Windows.Input;

namespace CDE.MVVM.Command
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }

    public interface IAsyncCommand<in T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }
}
