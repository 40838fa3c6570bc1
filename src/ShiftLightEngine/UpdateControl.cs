/*
 * Flashes firmware from a HEX file. Start parses the file into a VirtualPIC on the caller's
 * thread. A BackgroundWorker then erases the flash, writes program memory in verified 16-byte rows
 * and resets the boot flag. Progress and the final result go back to ShiftlightEngine through
 * UpdateProgress and UpdateEnded.
 */
using System;

using System.Threading;
using System.ComponentModel;

using HEXReader;

namespace ShiftLightEngine
{
    class UpdateControl
    {
        BackgroundWorker worker = new BackgroundWorker();
        private ShiftlightEngine observer;

        private bool running;

        private HexInterpreter hexint;
        private VirtualPIC vpic;

        public UpdateControl(ShiftlightEngine observer)
        {
            this.observer = observer;
            IntializeBackgroundWorker();
        }

        private void IntializeBackgroundWorker()
        {
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// An invalid file ends the update at once with a failure report, and the worker never
        /// starts.
        /// </summary>
        public void Start(String hexFileName)
        {
            running = true;
            hexint = new HexInterpreter(hexFileName);
            vpic = new VirtualPIC(VirtualPIC.ChipType.PIC18F2455);
            hexint.ReadHEX(vpic);

            if (!hexint.IsValid)
            {
                running = false;
                observer.UpdateEnded(false);
                return;
            }

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Only requests cancellation. DoWork checks for it only before starting, so an erase or
        /// write already under way runs to its end.
        /// </summary>
        public void Stop()
        {
            running = false;
            worker.CancelAsync();
        }

        /// <summary>
        /// The loop body runs at most once. Success sets Result to 1, while any exception pauses
        /// for one second and sets Result to 0.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;

            if (bw.CancellationPending == true)
            {
                e.Cancel = true;
                e.Result = 0;
                return;
            }

            while (bw.CancellationPending != true)
            {
                try
                {
                    Erase(vpic);
                    Write(ref vpic);
                }
                catch
                {
                    Thread.Sleep(1000);
                    e.Result = 0;
                    break;
                }
                e.Result = 1;
                return;
            }
            e.Result = 0;
        }

        public void Erase(VirtualPIC vpic)
        {
            if (vpic.EEPROM == null)
            {
                Erase(vpic.ProgMemCapacity, 0);
            }
            else
            {
                Erase(vpic.ProgMemCapacity, vpic.EEPROMCapacity);
            }
        }

        /// <summary>
        /// Addresses are three bytes, upper byte first. Program memory is erased in 64-byte steps
        /// from 0x800 up to the capacity, so 24576 bytes give 352 erase commands. One more erase
        /// follows at 0x20 0x00 0x00, the region ReadHEX maps to ID locations.
        /// </summary>
        public void Erase(int ProgMemCapacity, int EEPROMCapacity)
        {
            byte[] TempAdress = new byte[3];
            EraseFlashCommand c;
            TempAdress[0] = 0;

            for (int i = 0x800; i < ProgMemCapacity; i += 64)
            {
                TempAdress[1] = (byte)((i / 256) % 256);
                TempAdress[2] = (byte)(i % 256);
                c = new EraseFlashCommand(TempAdress);
                c.Execute();
            }
            TempAdress = new byte[3] { 0x20, 0x00, 0x00 };

            c = new EraseFlashCommand(TempAdress);
            c.Execute();
        }

        /// <summary>
        /// Sends each 16-byte row from 0x800 to the end of the trimmed ProgMem and reads it back.
        /// Any mismatch throws, and DoWork turns that into a failed result. The boot flag is reset
        /// only after all rows verify, and bytes below 0x800 are never written.
        /// </summary>
        public void Write(ref VirtualPIC vpic)
        {
            byte[] TempAddress = new byte[3];
            byte[] bufferData = new byte[16];

            // For example, a ProgMem of 0x1240 bytes gives (4672 - 2048) / 16 = 164 rows, so
            // reported progress runs from 0 to 99 percent.
            int totalPages = (vpic.ProgMem.Length - 0x0800) / 16;
            int pageNum = 0;
            for (int j = 0x0800; j < (vpic.ProgMem.Length - 15); j += 16)
            {
                TempAddress[0] = 0;
                TempAddress[1] = (byte)((j / 256) % 256);
                TempAddress[2] = (byte)(j % 256);

                for (int i = 0; i < 16; i++)
                    bufferData[i] = vpic.ProgMem[j + i];

                WriteFlashCommand writeFlash = new WriteFlashCommand(TempAddress, bufferData);
                writeFlash.Execute();

                ReadFlashCommand readFlash = new ReadFlashCommand(TempAddress, bufferData.Length);
                readFlash.Execute();

                if (Compare(bufferData, readFlash.DataOut) != true)
                {
                    throw new Exception();
                }
                worker.ReportProgress(pageNum * 100 / totalPages);
                pageNum++;
            }
            ResetBootflagCommand c = new ResetBootflagCommand();
            c.Execute();
        }

        /// <summary>
        /// False when either array is null or the lengths differ. Otherwise it is true only if
        /// every byte matches.
        /// </summary>
        private bool Compare(byte[] array1, byte[] array2)
        {
            if (array1 == null || array2 == null)
            {
                return false;
            }
            if (array1.Length != array2.Length)
            {
                return false;
            }
            for (int i=0; i<array1.Length; i++)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An exception or cancellation counts as failure; otherwise Result 1 means success and
        /// Result 0 means failure.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            running = false;

            if (e.Error != null)
            {
                observer.UpdateEnded(false);
                return;
            }
            else if (e.Cancelled)
            {
                observer.UpdateEnded(false);
                return;
            }
            int result = (int)e.Result;
            if (result == 1)
            {
                observer.UpdateEnded(true);
            }
            else if (result == 0)
            {
                observer.UpdateEnded(false);
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            observer.UpdateProgress(e.ProgressPercentage);
        }
    }
}
