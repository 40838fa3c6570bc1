/*
 * Polls a device-reading command on a BackgroundWorker about every 100 ms and turns the raw tick
 * counts into RPM, wheel speed and an estimated gear. Results go to the observer through
 * ProgressChanged. The scaling factors and gear thresholds are shared with the caller's thread.
 * UpdateScalingFactors and UpdateReferenceDriveRatios lock the same worker object that DoWork
 * locks. Start runs the loop and Stop requests cancellation. A failed read ends the loop, and only
 * that ending calls observer.InfoControlEnded.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace ShiftLightEngine
{
    class InfoControl
    {
        private ShiftlightEngine observer;
        private bool running = false;

        private BackgroundWorker infoWorker = new BackgroundWorker();
        /// <summary>
        /// Minimum RPM-to-speed ratio for each gear, where index i is gear i+1.
        /// UpdateReferenceDriveRatios overwrites these defaults.
        /// </summary>
        private float[] referenceDriveRatioMin = { 152.05826f, 95.57377f, 71.830055f, 58.653893f, 48.65864f, 39.74144f };

        double rpm_A;
        double rpm_B;
        double ws_A;
        double ws_B;

        public InfoControl(ShiftlightEngine observer)
        {
            this.observer = observer;
            this.IntializeBackgroundWorker();
        }

        private void IntializeBackgroundWorker()
        {
            infoWorker.DoWork += new DoWorkEventHandler(infoWorker_DoWork);
            infoWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(infoWorker_RunWorkerCompleted);
            infoWorker.ProgressChanged += new ProgressChangedEventHandler(infoWorker_ProgressChanged);
            infoWorker.WorkerReportsProgress = true;
            infoWorker.WorkerSupportsCancellation = true;
        }

        public void Start()
        {
            running = true;
            infoWorker.RunWorkerAsync();
        }

        public void Stop()
        {
            running = false;
            infoWorker.CancelAsync();
        }

        public void UpdateReferenceDriveRatios(Configuration configuration)
        {
            int i;
            lock (infoWorker)
            {
                // Settings.MaxGearPosition must not exceed the six array slots or the configured
                // gear ratio count.
                for (i = 0; i < Settings.MaxGearPosition; i++)
                {
                    // Multiplies the gear ratio by 1609 m per mile, divides by 60 per hour, pi as
                    // 3.14, 0.0254 m per inch and the tire diameter. This gives engine revolutions
                    // per minute per unit of road speed.
                    this.referenceDriveRatioMin[i] = configuration.gearRatios[i] * 1609 / 60 / 3.14f / 0.0254f / configuration.tireDiameter;
                    // Lowers each threshold by 5% so a reading slightly under the nominal ratio
                    // still counts as that gear.
                    this.referenceDriveRatioMin[i] *= 0.95f;
                }
            }
        }

        public void UpdateScalingFactors(double rpm_A, double rpm_B, double ws_A, double ws_B)
        {
            lock(infoWorker)
            {
                this.rpm_A = rpm_A;
                this.rpm_B = rpm_B;
                this.ws_A = ws_A;
                this.ws_B = ws_B;
            }
        }

        private void infoWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Ends at once with Result 0 if Stop was called before the loop began.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                e.Result = 0;
                return;
            }

            while (!worker.CancellationPending)
            {
                InfoParameters infoParameters;

                try
                {
                    // تحديث قيمى السرعة
                    ReadRpmWsCommand readRpmWs = new ReadRpmWsCommand();
                    readRpmWs.Execute();

                    infoParameters = new InfoParameters();

                    lock (worker)
                    {
                        // A count of 65535 is treated as no valid reading, and the value is
                        // reported as -1.
                        if (readRpmWs.RpmTicks == 65535)
                        {
                            infoParameters.RPM = -1;
                        }
                        else
                        {
                            // Tick count is inversely proportional to speed. For example, with
                            // rpm_A = 1 and rpm_B = 0, 500 ticks gives 1.5e6 / 500 = 3000 RPM.
                            infoParameters.RPM = (int)(rpm_A * 1.5e6 / readRpmWs.RpmTicks + rpm_B);
                        }

                        if (readRpmWs.WsTicks == 65535)
                        {
                            infoParameters.WS = -1;
                        }
                        else
                        {
                            infoParameters.WS = (int)(ws_A * 3e6 / readRpmWs.WsTicks + ws_B);
                        }

                        if (readRpmWs.RpmTicks == 65535 || readRpmWs.WsTicks == 65535)
                        {
                            // to prevent grinding while shifting
                            infoParameters.Gear = -1;
                        }
                        else
                        {
                            // If WS is 0 while RPM is positive, the float division gives infinity,
                            // which exceeds every threshold and yields gear 1.
                            float driveRatio = (float)infoParameters.RPM / infoParameters.WS;

                            // Each later test uses a larger threshold and overrides the earlier
                            // result, so the lowest gear whose minimum is exceeded wins. With the
                            // defaults, a ratio of 80 passes index 2 (71.83) but not index 1
                            // (95.57), giving gear 3. Index 5 is never compared.
                            infoParameters.Gear = 6; // start at a higher gear and work our way down

                            if (driveRatio > this.referenceDriveRatioMin[4])
                            {
                                infoParameters.Gear = 5;
                            }
                            if (driveRatio > this.referenceDriveRatioMin[3])
                            {
                                infoParameters.Gear = 4;
                            }
                            if (driveRatio > this.referenceDriveRatioMin[2])
                            {
                                infoParameters.Gear = 3;
                            }
                            if (driveRatio > this.referenceDriveRatioMin[1])
                            {
                                infoParameters.Gear = 2;
                            }
                            if (driveRatio > this.referenceDriveRatioMin[0])
                            {
                                infoParameters.Gear = 1;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception ends the worker with Result 1 after a half-second pause.
                    // Because it is caught, RunWorkerCompleted sees no error and no cancellation
                    // and calls InfoControlEnded.
                    e.Result = 1;
                    Thread.Sleep(500);
                    return;
                }

                // نرسم القيم
                worker.ReportProgress(0, infoParameters);

                // ننتظر 0.1 ثانية و نعيد
                Thread.Sleep(100);
            }

            // A normal exit is marked cancelled, so the completion handler returns without
            // notifying the observer.
            e.Cancel = true;
            e.Result = 0;
        }

        private void infoWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            running = false;

            if (e.Error != null)
            {
                //nothing to do here
                return;
            }

            if (e.Cancelled)
            {
                //nothing to do here
                return;
            }

            observer.InfoControlEnded();
        }

        private void infoWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            InfoParameters infoParameters = e.UserState as InfoParameters;
            // Runs through the BackgroundWorker's progress marshaling and not on the polling
            // thread, passing each reading to the observer.
            observer.NewInfo(infoParameters);
        }
    }
}
