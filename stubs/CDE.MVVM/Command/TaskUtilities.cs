// Stand-in for the maker's MVVM framework: awaits a task that nobody else awaits and hands its error on.
using System;
using System.Threading.Tasks;

namespace CDE.MVVM.Command
{
    public static class TaskUtilities
    {
        /// <summary>
        /// Awaits <paramref name="task"/>; an exception goes to <paramref name="errorHandler"/>, or into the log when there is none.
        /// </summary>
        public static async Task FireAndForgetSafeAsync(this Task task, IErrorHandler errorHandler = null)
        {
            try
            {
                await task.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logging.Logger.Default().Error("[TaskUtilities.FireAndForgetSafeAsync] A task failed.", ex);
                if (errorHandler != null)
                {
                    try
                    {
                        await errorHandler.HandleErrorAsync(ex).ConfigureAwait(true);
                    }
                    catch (Exception ex2)
                    {
                        Logging.Logger.Default().Error("[TaskUtilities.FireAndForgetSafeAsync] The error handler failed.", ex2);
                    }
                }
            }
        }
    }
}
