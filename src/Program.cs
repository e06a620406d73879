using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;

namespace zenbevio
{
    /// <summary>
    /// Launches the app and its link helper on a shared free port and keeps their lifetimes tied.
    /// </summary>
    class Program
    {
        static int DEFAULT_WEBSOCKET_PORT = 59150;

        static Process scratchProc = null;
        static Process linkProc = null;

        // Runs on its own thread, handling scratch program shutdown
        public static void HandleScratch()
        {
            // Blocks this thread until the app exits; linkProc is read only after that wait, so
            // both processes must already be started before this thread runs.
            scratchProc.WaitForExit();
            if (!linkProc.HasExited)
            {
                linkProc.Kill();
            }
        }

        // Runs on its own thread, handling torsavo-link program shutdown
        public static void HandleLink()
        {
            linkProc.WaitForExit();
            if(!scratchProc.HasExited)
            {
                scratchProc.Kill();
            }
        }

        // Return true if the provided port is in use, false otherwise
        static bool PortInUse(int port)
        {
            bool portInUse = false;
            IPEndPoint[] ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            foreach(IPEndPoint endPoint in ipEndPoints)
            {
                if(endPoint.Port == port)
                {
                    portInUse = true;
                    break;
                }
            }

            return portInUse;
        }

        static void Main(string[] args)
        {
            // Find an open port
            int websocket_port = DEFAULT_WEBSOCKET_PORT;
            // Counts upward from the default until no active TCP listener holds the port, e.g.
            // 59150 and 59151 busy gives 59152. A port can still be taken between this check and
            // the helper binding it.
            while(true)
            {
                if(!PortInUse(websocket_port))
                {
                    break;
                }
                else
                {
                    websocket_port++;
                }
            }

            // Start both programs on separate processes
            try
            {
                // Both programs get the same port so the app can reach the link helper. If the
                // first start throws, linkProc stays null, which the catch handles.
                scratchProc = Process.Start("torsavo.exe", "--link.port=" + websocket_port);
                linkProc = Process.Start("torsavo-link.exe", "--link.port=" + websocket_port);
            }
            catch(System.ComponentModel.Win32Exception)
            {
                // If we couldn't find one of the programs, terminate the other one.
                if(scratchProc != null && !scratchProc.HasExited)
                {
                    scratchProc.Kill();
                }

                if(linkProc != null && !linkProc.HasExited)
                {
                    linkProc.Kill();
                }

                return;
            }

            // Watch for a close signal on both programs and close the other if one terminates
            Thread linkThread = new Thread(new ThreadStart(HandleLink));
            // Each watcher kills the other process when its own one exits, so closing either
            // program ends both.
            linkThread.Start();

            Thread scratchThread = new Thread(new ThreadStart(HandleScratch));
            scratchThread.Start();

            // Wait for both threads to join
            linkThread.Join();
            scratchThread.Join();
        }
    }
}
