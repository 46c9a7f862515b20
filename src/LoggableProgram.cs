/*
 * Runs a program's entry delegate inside a logging shell. Init opens the log and hooks the
 * process-exit and unhandled-exception handlers. The delegate then runs with any exception dumped
 * at EMERG. Afterwards the port thread pool is disposed and the process exits with code 0, whether
 * or not the delegate failed. The log is not closed on that path directly: Environment.Exit raises
 * ProcessExit, and OnProcessExit disposes the pool again and closes the log.
 * TerminateByArgumentError is a separate path that sets up no handlers and closes the log itself.
 */
using System;

namespace LansaLin
{
    /// <summary>
    /// メインプログラムのログを取るためのクラス
    /// </summary>
    internal static class LoggableProgram
    {
        public delegate void DelegateOnStart();
        public delegate void DelegateOnStart<T>(T argument);

        /// <summary>
        /// This is the wait value handed to D.CloseLogFile when the log is closed on exit.
        /// </summary>
        private const int MAX_LOG_CLOSE_WAIT = 1000;

        private const Boolean DEFAULT_LOG_APPEND = false;

        public static void MainFunction(DelegateOnStart OnStart)
        {
            // The overloads without a file name use D.GetDefaultLogFilename, and LogAppend falls
            // back to DEFAULT_LOG_APPEND, which is false.
            MainFunction(OnStart, D.GetDefaultLogFilename());
        }

        public static void MainFunction<T>(DelegateOnStart<T> OnStart, T argument)
        {
            MainFunction<T>(OnStart, argument, D.GetDefaultLogFilename());
        }

        public static void MainFunction(DelegateOnStart OnStart, String LogFilename, bool LogAppend = DEFAULT_LOG_APPEND)
        {
            Init(LogFilename, LogAppend);

            try
            {
                OnStart();
                D.Write(D.LEVEL.NOTICE, "LoggableProgram.MainFunction is closing normally.");
            }
            catch (LiveSamException e)
            {
                D.Dump(D.LEVEL.EMERG, e);
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.EMERG, e);
            }

            PortThreadPool.DisposePortThreadPool();
            D.Write(D.LEVEL.NOTICE, "===== Process has been terminated =====");
            // Exit raises AppDomain.ProcessExit, so OnProcessExit runs after this call and is the
            // step that closes the log file.
            Environment.Exit(0);
        }

        public static void MainFunction<T>(DelegateOnStart<T> OnStart, T argument, String LogFilename, bool LogAppend = DEFAULT_LOG_APPEND)
        {
            Init(LogFilename, LogAppend);
            // The argument is logged before the try. A null argument therefore throws here,
            // outside the catch blocks, and ends in OnUnhandledException.
            D.Write(D.LEVEL.START | D.LEVEL.NOTICE, "ARGUMENT", argument.ToString());

            try
            {
                OnStart(argument);
                D.Write(D.LEVEL.START | D.LEVEL.NOTICE, "LoggableProgram.MainFunction is closing normally.");
            }
            catch (LiveSamException e)
            {
                D.Dump(D.LEVEL.EMERG, e);
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.EMERG, e);
            }

            PortThreadPool.DisposePortThreadPool();
            D.Write(D.LEVEL.START | D.LEVEL.NOTICE, "===== Process has been terminated =====");
            Environment.Exit(0);
        }

        private static void Init(String LogFilename, bool LogAppend)
        {
            D.OpenLogFile(LogFilename, LogAppend);

            // The handlers are added on every Init call. Each MainFunction calls Init exactly
            // once, so each handler is registered once per run.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => OnProcessExit(s, e);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => OnUnhandledException(s, e);
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            D.Write(D.LEVEL.START | D.LEVEL.NOTICE, "===== OnProcessExit has been called =====");
            PortThreadPool.DisposePortThreadPool();
            D.CloseLogFile(MAX_LOG_CLOSE_WAIT);
        }

        /// <summary>
        /// This logs the crash and then exits with code 0. The exit still triggers OnProcessExit,
        /// which closes the log.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            D.Dump(D.LEVEL.EMERG, (Exception)args.ExceptionObject);
            Environment.Exit(0);
        }

        private static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs args)
        {
            D.Dump(D.LEVEL.EMERG, args.Exception);
            Environment.Exit(0);
        }

        /// <summary>
        /// The log opens in append mode under a fixed name, so repeated argument failures
        /// accumulate in one file. No ProcessExit handler is registered on this path, so the log is
        /// closed explicitly before Exit.
        /// </summary>
        public static void TerminateByArgumentError(Exception e, String[] args)
        {
            D.OpenLogFile(D.GetFixedLogFilename("ArgumentError"), true);
            D.Dump(D.LEVEL.EMERG, e);
            D.Write(D.LEVEL.NOTICE, "ARGUMENT", args);
            D.Write(D.LEVEL.NOTICE, "===== Process has been terminated by ArgumentError =====");
            PortThreadPool.DisposePortThreadPool();
            D.CloseLogFile(MAX_LOG_CLOSE_WAIT);
            Environment.Exit(0);
        }
    }
}
