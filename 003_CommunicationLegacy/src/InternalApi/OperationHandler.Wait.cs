using System;
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Api;
using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.InternalApi
{
    internal sealed partial class OperationHandler
    {
        /// <summary>
        /// Sends a request and waits until the parser hands over the reply of type
        /// <typeparamref name="T"/> (see SaveExpectedMessage). A parameter ID expected by the caller
        /// is set before this call and is reset here once the wait has ended.
        /// </summary>
        /// <returns>The error code of the reply, Timeout or Cancellation.</returns>
        private ErrorCode SendAndWaitForCallback<T>(IReadOnlyList<byte> request, out T result, CancellationToken cancellation,
            int timeoutMs = ApiDefinitions.DEFAULT_TIMEOUT_MS, bool checkForRoutineExecution = true)
            where T : struct
        {
            result = default;
            ErrorCode errorCode;

            _ExpectedCallbackType = typeof(T);
            _ParsedData = null;
            _WaitHandle.Reset();
            try
            {
                Send(request);
                if (_WaitHandle.Wait(timeoutMs, cancellation) && _ParsedData is { } parsed)
                {
                    result = (T)parsed.parsedData;
                    errorCode = parsed.errorCode;
                }
                else
                {
                    errorCode = ErrorCode.Timeout;
                }
            }
            catch (OperationCanceledException)
            {
                errorCode = ErrorCode.Cancellation;
            }
            finally
            {
                _ExpectedCallbackType = null;
                _ExpectedCallbackParamId = NO_PARAM_ID_EXPECTED;
                _ParsedData = null;
            }

            if (errorCode == ErrorCode.Timeout)
            {
                _Logger.Warn($"No reply of type {typeof(T).Name} within {timeoutMs} ms");
            }

            // A short list entry is a valid reply as well.
            HandleConnectionStatus(errorCode == ErrorCode.EarlyEnd ? ErrorCode.Success : errorCode);

            if (checkForRoutineExecution && IsPeriodicHealthAndNewErrorLogCheckEnabled
                && (DateTime.Now - _LastRoutineRequestsExecutionTime).TotalMilliseconds >= EXECUTE_ROUTINE_REQUESTS_AFTER_MS)
            {
                ExecuteRoutineRequests(cancellation);
            }

            return errorCode;
        }
    }
}
