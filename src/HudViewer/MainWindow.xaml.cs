using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HudViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Listener socket
        private Socket listenerSocket = null;
        // Client socket
        private Socket workSocket = null;

        // The local port number to listen on
        private int localPort = 25000;

        // Data buffer for incoming size prefix
        private int sizeBufferPos = 0;
        /// <summary>
        /// The size prefix is a fixed 10 bytes of text holding a decimal byte count, read in full
        /// before any image bytes.
        /// </summary>
        private byte[] sizeBuffer = new byte[10];

        // Data buffer for incoming data image
        private int dataBufferPos = 0;
        private int dataSize = 0;
        /// <summary>
        /// A frame may be at most 1048576 bytes; larger prefixes drop the connection.
        /// </summary>
        private byte[] dataBuffer = new byte[1048576];

        public MainWindow()
        {
            InitializeComponent();

            StartSocketListener();
        }

        private void StartSocketListener()
        {
            try
            {
                // Create an IPEndPoint.
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, localPort);

                // Create a TCP/IP socket.
                listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Bind the socket to the local endpoint.
                listenerSocket.Bind(ipEndPoint);

                // Listen
                listenerSocket.Listen(100);

                // Wait for a connection
                listenerSocket.BeginAccept(AcceptCallback, this);
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() => this.Title = "HudViewer (Error starting socket)");
            }
        }

        private void Listen()
        {
            try
            {
                // Wait for a connection
                listenerSocket.BeginAccept(AcceptCallback, this);
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() => this.Title = "HudViewer (Error starting socket)");
            }
        }

        // Starts a receive on the client socket, dropping the client if it was reset
        private void Receive(byte[] buffer, int offset, int size, AsyncCallback callback)
        {
            try
            {
                // Read from the client socket
                workSocket.BeginReceive(buffer, offset, size, SocketFlags.None, callback, this);
            }
            catch (SocketException)
            {
                Dispatcher.Invoke(() => this.Title = "HudViewer (Disconnected)");

                // The remote side reset the connection, drop it
                workSocket.Close();

                // Accepting restarts only after a client is dropped, so one client is served at a
                // time.
                Listen();
            }
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // The window was passed as the state object, so static callbacks can reach its fields.
            MainWindow mw = (MainWindow)ar.AsyncState;

            // Callbacks run off the UI thread, so window changes go through the Dispatcher.
            mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Connected)");

            // End the accept
            Socket handler = mw.listenerSocket.EndAccept(ar);

            // Start reading the size prefix
            mw.sizeBufferPos = 0;
            // workSocket is set before Receive because Receive reads from that field.
            mw.workSocket = handler;
            mw.Receive(mw.sizeBuffer, 0, mw.sizeBuffer.Length, ReadSizeCallback);
        }

        public static void ReadSizeCallback(IAsyncResult ar)
        {
            MainWindow mw = (MainWindow)ar.AsyncState;

            Socket handler = mw.workSocket;

            // Check if we have been disconnected
            if (handler == null)
            {
                mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Disconnected)");

                mw.Listen();
            }
            else
            {
                // Read data from the remote device.
                int bytesRead = handler.EndReceive(ar, out _);

                if (bytesRead > 0)
                {
                    mw.sizeBufferPos += bytesRead;
                    if (mw.sizeBufferPos == mw.sizeBuffer.Length)
                    {
                        // String data size
                        String dataSizeText = ByteAToString(mw.sizeBuffer, mw.sizeBuffer.Length);

                        // Get int data size
                        int parsedSize;
                        // TryParse fails on non-digit text and on values above int.MaxValue (ten
                        // digits allow 9999999999), so those connections are dropped too.
                        if (!int.TryParse(dataSizeText, out parsedSize) || parsedSize < 0 || parsedSize > mw.dataBuffer.Length)
                        {
                            mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Disconnected)");

                            // The size prefix cannot be used, drop this connection
                            mw.workSocket.Close();

                            mw.Listen();
                        }
                        else
                        {
                            mw.dataSize = parsedSize;

                            // Start reading data
                            mw.dataBufferPos = 0;
                            mw.Receive(mw.dataBuffer, 0, mw.dataSize, ReadDataCallback);
                        }
                    }
                    else
                    {
                        // Only the remaining prefix bytes are requested, so no image bytes are
                        // taken into the prefix. For example, after 4 bytes it asks for 6 at
                        // offset 4.
                        mw.Receive(mw.sizeBuffer, mw.sizeBufferPos, mw.sizeBuffer.Length - mw.sizeBufferPos, ReadSizeCallback);
                    }
                }
                else
                {
                    mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Disconnected)");

                    // Receiving 0 bytes means the remote side closed or reset the connection
                    mw.workSocket.Close();

                    mw.Listen();
                }
            }
        }

        // Converts each byte to a char and returns the resulting string
        private static String ByteAToString(byte[] data, int dataLen)
        {
            if (data == null)
                return "";

            if (dataLen == 0)
                return "";

            char[] chars = new char[dataLen];
            // Each byte becomes the char with the same code, so only ASCII digits, sign or
            // whitespace can parse.
            for (int i = 0; i < dataLen; i++) chars[i] = (char)data[i];
            return new String(chars);
        }

        public static void ReadDataCallback(IAsyncResult ar)
        {
            MainWindow mw = (MainWindow)ar.AsyncState;

            Socket handler = mw.workSocket;

            // Check if we have been disconnected
            if (handler == null)
            {
                mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Disconnected)");

                mw.Listen();
            }
            else
            {
                // Read data from the remote device.
                int bytesRead = handler.EndReceive(ar, out _);

                if (bytesRead > 0)
                {
                    mw.dataBufferPos += bytesRead;

                    if (mw.dataBufferPos == mw.dataSize)
                    {
                        // Load into image
                        using (MemoryStream memoryStream = new MemoryStream(mw.dataBuffer, 0, mw.dataSize))
                        {
                            BitmapImage bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad makes EndInit decode the whole image now, before the stream
                            // is disposed and the shared dataBuffer is filled by the next frame.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = memoryStream;
                            bitmap.EndInit();
                            // Freezing lets this bitmap, created on a socket callback thread, be
                            // assigned on the UI thread.
                            bitmap.Freeze();

                            mw.Dispatcher.Invoke(() =>
                            {
                                mw.imgView.Source = bitmap;
                            });
                        }

                        // The buffer has been read
                        mw.sizeBufferPos = 0;
                        // The next prefix read starts only after the image is decoded, so
                        // dataBuffer is never overwritten while it is still being read.
                        mw.Receive(mw.sizeBuffer, 0, mw.sizeBuffer.Length, ReadSizeCallback);
                    }
                    else
                    {
                        // Did not read all image data, read more
                        mw.Receive(mw.dataBuffer, mw.dataBufferPos, mw.dataSize - mw.dataBufferPos, ReadDataCallback);
                    }
                }
                else
                {
                    mw.Dispatcher.Invoke(() => mw.Title = "HudViewer (Disconnected)");

                    mw.workSocket.Close();

                    mw.Listen();
                }
            }
        }
    }
}
