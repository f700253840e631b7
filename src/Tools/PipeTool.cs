/*
 * Lets one running instance be reached by later launches through a named pipe on the local
 * machine. StartServer sets a shared flag and starts ServerTask in the background. ServerTask
 * waits for one client at a time and calls MainWindow.ShowMilevan each time one connects.
 * ConnectServer is the client side: it returns true only if a listening server accepts within 100
 * ms, so a new process can tell that another instance is already running.
 */
using System.IO;
using System.IO.Pipes;
using Milevan.Views.Windows;

namespace Milevan.Tools
{
    class PipeTool
    {
        /// <summary>
        /// Shared between StartServer, Free and the server loop; it is only read between
        /// connections, so clearing it does not end a wait that is already blocked.
        /// </summary>
        static bool isRunning = false;
        const string MILEVAN_PIPE = "milevan_pipe";

        public static void StartServer()
        {
            isRunning = true;
            Task.Run(() => ServerTask());
        }

        public static void Free()
        {
            isRunning = false;
        }


        public static bool ConnectServer()
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", MILEVAN_PIPE, PipeDirection.Out))
                {
                    // The 100 ms timeout keeps a first launch from stalling. With no server
                    // listening, this throws TimeoutException and the method returns false.
                    pipeClient.Connect(100);
                    // Only the connection matters, and no data is sent. The server acts on the
                    // connect alone.
                    pipeClient.Close();
                    return true;
                }
            }
            catch (TimeoutException ex)
            {
                ConsoleLogHelper.WriteError(ex.Message);
                return false;
            }
            catch (IOException ex)
            {
                ConsoleLogHelper.WriteError(ex.Message);
                return false;
            }
        }

        private static void ServerTask()
        {
            try
            {
                // Each pass builds a fresh server instance and disposes it after handling one
                // client, so the next launch can connect again. The limit of 10 instances allows
                // brief overlap.
                while (isRunning)
                {
                    // Create a named pipe server stream
                    using (var pipeServer = new NamedPipeServerStream(
                        MILEVAN_PIPE,
                        PipeDirection.InOut,
                        10,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        ConsoleLogHelper.WriteLine("ServerThread is started\n");
                        ConsoleLogHelper.WriteLine("Waiting for a connection ...\n");
                        // Blocks this background thread until a client connects.
                        pipeServer.WaitForConnection();
                        ConsoleLogHelper.WriteLine("Server connected.\n");
                        MainWindow.ShowMilevan();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves the loop, so after an error no further launches are noticed
                // until StartServer runs again.
                ConsoleLogHelper.WriteLine(ex.ToString());
            }
        }
    }
}
