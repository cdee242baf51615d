/*
 * Acts as a test listener that records every listener callback and every RalneTorBleManager static
 * event as a string in one list, so a test can count how often a notice arrived. Listen registers
 * the object with Init and subscribes to the five events, and Ignore unsubscribes them without
 * undoing Init. The manager calls in from other threads, so the list is read and written only
 * under its lock, and Count polls it until the expected number arrives or the timeout passes.
 */
using RalneTor.Bluetooth.Adapter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RalneTor.Bluetooth.Tests
{
    /// <summary>
    /// Records what the listener and RalneTorBleManager's events hear, as "notice id[ data]".
    /// </summary>
    internal class Notices : IRalneTorBleListener
    {
        private readonly List<string> heard = new List<string>();

        public void OnDeviceFind(string deviceId) { Add("OnDeviceFind " + deviceId); }
        public void OnConnect(string deviceId) { Add("OnConnect " + deviceId); }
        public void OnDisconnect(string deviceId) { Add("OnDisconnect " + deviceId); }
        public void OnDataReceive(string deviceId, byte[] data) { Add("OnDataReceive " + deviceId + " " + BitConverter.ToString(data)); }
        public void OnRemove(string deviceId) { Add("OnRemove " + deviceId); }

        /// <summary>
        /// The event handlers use different words from the callbacks ("DeviceFound" against
        /// "OnDeviceFind"), so a test can tell which path delivered a notice.
        /// </summary>
        private void DeviceFound(string deviceId) { Add("DeviceFound " + deviceId); }
        private void Connected(string deviceId) { Add("Connected " + deviceId); }
        private void Disconnected(string deviceId) { Add("Disconnected " + deviceId); }
        private void DataReceived(string deviceId, byte[] data) { Add("DataReceived " + deviceId + " " + BitConverter.ToString(data)); }
        private void Removed(string deviceId) { Add("Removed " + deviceId); }

        public void Listen()
        {
            RalneTorBleManager.Init(this);
            RalneTorBleManager.DeviceFound += DeviceFound;
            RalneTorBleManager.Connected += Connected;
            RalneTorBleManager.Disconnected += Disconnected;
            RalneTorBleManager.DataReceived += DataReceived;
            RalneTorBleManager.Removed += Removed;
        }

        /// <summary>
        /// Init is left in place here; the tests call UnInit themselves in Dispose.
        /// </summary>
        public void Ignore()
        {
            RalneTorBleManager.DeviceFound -= DeviceFound;
            RalneTorBleManager.Connected -= Connected;
            RalneTorBleManager.Disconnected -= Disconnected;
            RalneTorBleManager.DataReceived -= DataReceived;
            RalneTorBleManager.Removed -= Removed;
        }

        /// <summary>
        /// Waits until the notice is heard as often as expected or the timeout passes, then a
        /// moment for repeats, and says how often it was heard.
        /// </summary>
        public int Count(string notice, int timeoutMs = 15000, int expected = 1)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms. With expected 1 it returns soon after the first hit; with a
            // timeout of 0 the loop is skipped and only the pause below is waited.
            while (Heard(notice) < expected && watch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(50);
            }
            // The extra 300 ms lets duplicates arrive, so a check for exactly 1 also catches
            // repeats; a count of 0 means something only after the full timeout has run.
            Thread.Sleep(300);
            return Heard(notice);
        }

        private int Heard(string notice)
        {
            lock (heard)
            {
                return heard.Count(h => h == notice);
            }
        }

        private void Add(string notice)
        {
            lock (heard)
            {
                heard.Add(notice);
            }
        }
    }
}
