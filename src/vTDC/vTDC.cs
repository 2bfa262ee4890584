/*
 * Groups several singleTDC devices. AddDevice records each device's URL, IRIG channel and clock
 * flag in three parallel lists. Initialize, which may run once, builds one singleTDC per entry in
 * the order the entries were added.
 */
using System;

namespace Dravario.DAQ.vTDC
{
    using System.Collections.Generic;
    using System.Linq;
    using Dravario.Proto.DAQ.LINTagV1;


    public class vTDC
    {
        private List<string> _ipAddresses;
        private List<uint> _irigChannels;
        private List<bool> _lock10Mhz;
        private bool _initialized;

        private List<singleTDC> _tdcs;
        public List<singleTDC> SubTDCs => _tdcs;
        
        public vTDC()
        {
            _ipAddresses = new List<string>();
            _irigChannels = new List<uint>();
            _lock10Mhz = new List<bool>();
            _tdcs = new List<singleTDC>();
        }

        public void Initialize()
        {
            if (_initialized)
            {
                throw new Exception("vTDC can only be initilaized once!");
            }
            
            if (_ipAddresses.Count() != _irigChannels.Count() || _ipAddresses.Count() != _lock10Mhz.Count())
            {
                throw new Exception("Non Uniform TDC init data!");
            }


            for (int i = 0; i < _ipAddresses.Count(); i++)
            {
                var tdc = new singleTDC(_ipAddresses[i], _irigChannels[i]);
                if (_lock10Mhz[i])
                {
                    tdc.enableExternal10MHzClock();
                }
                _tdcs.Add(tdc);
            }

            // Set only after every device has been created; if a constructor throws, the devices
            // already added stay in SubTDCs.
            _initialized = true;
        }

        /// <summary>
        /// By default, channel 8 turns IRIG decoding off and the external 10 MHz clock is enabled.
        /// Devices added after Initialize are recorded but never created.
        /// </summary>
        public void AddDevice(string url, uint irigChannel = 8, bool lock10Mhz = true)
        {
            _ipAddresses.Add(url);
            _irigChannels.Add(irigChannel);
            _lock10Mhz.Add(lock10Mhz);
        }

    }
}
