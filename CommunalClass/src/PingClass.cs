using System;
using System.Net.NetworkInformation;
using System.Threading;
namespace CommunalClass {
    /// <summary>
    /// Runs each ping on its own thread and reports the results through msg.
    /// </summary>
    public class PingClass:MessageProc {
        public PingClass()
        {
            // The timeout is in milliseconds, so 12000 is 12 seconds.
            TimeOut = 12000;
            DontFragment = true;
            TTL = 64;
        }
        /// <summary>
        /// Returns at once. Each call starts a new thread, so several pings can run at the same
        /// time.
        /// </summary>
        public void ping(String Args)
        {
            Thread thrd = new Thread(pingProc);
            thrd.Start(Args);
        }
        private void pingProc(object Args)
        {
            String newArgs = ((string)Args).Trim();
            // Only the first space-separated token is the target, so "host 5" pings host. Blank
            // input leaves one empty token, which the check below catches.
            String[] argArr = newArgs.Split(' ');
            if (argArr.Length == 0 || argArr[0].Length == 0)
              {
                msg("Ping needs a host or IP Address.");
              }
              else {
                    string who = argArr[0];
                    // The event is passed as the user token so the callback can release this
                    // thread.
                    AutoResetEvent waiter = new AutoResetEvent(false);

                    Ping pingSender = new Ping();
                    // When the PingCompleted event is raised,
                    // the PingCompletedCallback method is called.
                    pingSender.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);

                    // Create a buffer of 32 bytes of data to be transmitted.
                    string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                    // The 32-character ASCII string gives a 32-byte payload.
                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

                    PingOptions options = new PingOptions(TTL, DontFragment);

                    // Send the ping asynchronously.
                    // Use the waiter as the user token.
                    // When the callback completes, it can wake up this thread.
                    pingSender.SendAsync(who, TimeOut, buffer, options, waiter);

                    // Blocks the worker thread until the callback signals the event.
                    waiter.WaitOne();
              }
        }

        /// <summary>
        /// Every path through this method must Set the waiter, or the worker thread stays blocked.
        /// </summary>
        private void PingCompletedCallback(object sender, PingCompletedEventArgs e) {
            // If the operation was canceled, display a message to the user.
            if (e.Cancelled)
            {
                msg("Ping canceled.");
                // Let the main thread resume. 
                // UserToken is the AutoResetEvent object that the main thread 
                // is waiting for.
                ((AutoResetEvent)e.UserState).Set();
            }
            // If an error occurred, display the exception to the user.
            if (e.Error != null)
            {
                msg("Ping failed:");
                msg(e.Error.ToString());

                // Let the main thread resume. 
                ((AutoResetEvent)e.UserState).Set();
            }

            PingReply reply = e.Reply;

            DisplayReply(reply);

            // Let the main thread resume.
            ((AutoResetEvent)e.UserState).Set();
        }

        public void DisplayReply(PingReply reply) {
            // A null reply prints nothing.
            if (reply == null)
                return;

            if (reply.Status == IPStatus.Success)
            {
                msg(String.Format("Ping to {0}: size: {1}, time: {2}, TTL: {3}, Don't Fragment: {4}", reply.Address, reply.Buffer.Length, reply.RoundtripTime, reply.Options.Ttl, reply.Options.DontFragment));
            }
            else
            {
                msg(String.Format("Ping to {0}: {1}", reply.Address, reply.Status));
            }
        }
        //--------------------- Options ---------------------
        private int _timeOut;
        public int TimeOut
        {
            get { return _timeOut; }
            set
            {
                _timeOut = value;
            }
        }
        private int _ttl;
        public int TTL
        {
            get { return _ttl; }
            set
            {
                _ttl = value;
            }
        }
        private bool _dontFragment;
        public bool DontFragment
        {
            get { return _dontFragment; }
            set
            {
                _dontFragment = value;
            }
        }
    }
}
