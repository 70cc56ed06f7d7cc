/*
 * Holds process-wide counters behind one lazily created instance. Setting either counter stores
 * the value and then calls any subscribed handlers with it; the third value is stored silently.
 */
namespace mysql_backup
{
    public class CostumEvents
    {
        // singleton pattern 
        private static CostumEvents _costumEventsinstance;
        /// <summary>
        /// The instance is created on first read and the same one is returned after that.
        /// </summary>
        public static CostumEvents CostumEventsinstance {
            get {
                if (_costumEventsinstance == null) {
                    _costumEventsinstance = new CostumEvents();
                }
                return _costumEventsinstance;
            } 
        }

        public delegate void DumpCounterChangedHandler(int dumpCounter);
        public event DumpCounterChangedHandler DumpCounterChanged;
        /// <summary>
        /// The backing fields are static, so every instance shares them.
        /// </summary>
        private static int dumpCounter;

        public int DumpCounter {
            get { return dumpCounter; }
            set
            {
             // The event fires on every set, even if the value is unchanged.
             dumpCounter = value ; 
            // Raise the event
            if (DumpCounterChanged != null)
                  DumpCounterChanged(dumpCounter);
            }
        }

        public delegate void ZipCounterChangedHandler(int zipCounter);
        public event ZipCounterChangedHandler ZipCounterChanged;
        private static int zipCounter;

        public int ZipCounter
        {
            get { return zipCounter; }
            set
            {
               zipCounter = value ; 
            // Raise the event
            if (ZipCounterChanged != null)
                  ZipCounterChanged(zipCounter);
            }
        }

        private static int runCMDProg;
        /// <summary>
        /// Unlike the two counters, setting this raises no event.
        /// </summary>
        public int RunCMDProg
        {
            get { return runCMDProg; }
            set { runCMDProg = value; }
        }


    }
}
