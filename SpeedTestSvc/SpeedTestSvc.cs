using SpeedTestDll;
using System.ServiceProcess;
using System.Threading;

namespace SpeedTestSvc
{
    public class SpeedTestSvc : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public SpeedTest speedTest = null;

        public SpeedTestSvc()
        {
            ServiceName = "SpeedTestSvc";
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            speedTest = new SpeedTest(SpeedTest.DEFAULT_PORT, "SpeedTest Server");
            speedTest.Start();
            ThreadStart mon = new ThreadStart(MonitorThread);
            Thread monitorThread = new Thread(mon);
            monitorThread.Start();
        }


        protected override void OnStop()
        {
            speedTest.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.ServiceName = "SpeedTestSvc";
        }

        private void MonitorThread()
        {
            long secIdle = 0;
            while (speedTest != null && !speedTest.GetShuttingDown())
            {
                Thread.Sleep(30000);
                if (secIdle >= 60 * 60 * 6 * 1000 || secIdle == 0)
                    secIdle = 0;

                secIdle += 30000;
            }
        }
    }
}
