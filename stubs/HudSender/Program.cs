// Stand-in for the program that feeds HudViewer: it sends image files as HudViewer's frames.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HudSender
{
    public class Program
    {
        // The viewer's local port number
        private static int remotePort = 25000;

        public static void Main(String[] args)
        {
            // Connect to the viewer
            using (TcpClient client = new TcpClient("localhost", remotePort))
            {
                NetworkStream stream = client.GetStream();

                foreach (String path in args)
                {
                    // Read the image file
                    byte[] data = File.ReadAllBytes(path);

                    // Size prefix: 10 ASCII decimal characters, zero-padded
                    byte[] sizePrefix = Encoding.ASCII.GetBytes(data.Length.ToString("D10"));
                    stream.Write(sizePrefix, 0, sizePrefix.Length);

                    // Image data
                    stream.Write(data, 0, data.Length);

                    // Let the image be seen
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
