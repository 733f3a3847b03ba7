/*
 * Lazily creates one shared object that holds the global chip size type and raises
 * GlobalChipSizeTypeEvent whenever that type is set.
 */
using System;

namespace BelteVik.Instrument
{
    public class GlobalEventArgs : EventArgs
    {
        public string EventName;
    }

    public class GlobalStatusMgr
    {
        public event GlobalEventHandle GlobalChipSizeTypeEvent;

        private GlobalStatusMgr() { }
        private static GlobalStatusMgr _Instance = null;
        private static volatile object _objLock = new object();
        public static GlobalStatusMgr Get
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check, made
                // under the lock, stops two threads that both saw null from each creating an
                // instance.
                if (_Instance == null)
                {
                    lock (_objLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new GlobalStatusMgr();
                        }

                    }
                }
                return _Instance;
            }
        }

        private Instrument.Helper.ChipSizeType _ChipSizeType = Instrument.Helper.ChipSizeType.ChipSizeType_Undefine;
        public Instrument.Helper.ChipSizeType GlobalChipSizeType
        {
            get => this._ChipSizeType;
            set
            {
                this._ChipSizeType = value;
                // The event fires on every set, even when the value is unchanged, and passes no
                // arguments, so handlers must read GlobalChipSizeType themselves.
                GlobalChipSizeTypeEvent?.Invoke();
            }
        }
    }
}
