/*
 * Models players in an online session. Player holds a name, team, controller, color and car, and
 * raises its own events when the color or the car's colors change. RacePlayer adds status flags,
 * per-lap timing and a race result. PlayerFlags unpacks a status byte into named booleans.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;

namespace LibCalvevik
{
    public class PlayerFlags
    {
        public bool IsActive { get; set; }
        public bool IsRecording { get; set; }
        public bool IsParked { get; set; }
        public bool IsRacing { get; set; }
        public bool IsGhost { get; set; }
        public bool IsInLobby { get; set; }

        public PlayerFlags() { }

        /// <summary>
        /// Bit 1 is the lowest bit. Flags 0x11 sets bits 1 and 5, giving IsActive and IsRacing.
        /// Bits 7 and 8 are not read.
        /// </summary>
        public PlayerFlags(byte flags)
        {
            IsActive = ConvertBitToBool(flags, 1);
            IsInLobby = ConvertBitToBool(flags, 2);
            IsRecording = ConvertBitToBool(flags, 3);
            IsGhost = ConvertBitToBool(flags, 4);
            IsRacing = ConvertBitToBool(flags, 5);
            IsParked = ConvertBitToBool(flags, 6);
        }

        private bool ConvertBitToBool(byte b, int bitNumber)
        {
            // bitNumber is 1-based, so bit 3 tests mask 1 << 2, which is 4.
            return ((b & (1 << (bitNumber - 1))) != 0);
        }
    }

    public class RacePlayer : Player
    { 
        /// <summary>
        /// All three start non-null, so callers can read flags, laps and result before any data
        /// arrives.
        /// </summary>
        public PlayerFlags Flags { get; set; } = new PlayerFlags();
        public List<Lap> Laps { get; set; } = new List<Lap>();
        public PlayerRaceResult RaceResult { get; set; } = new PlayerRaceResult();

    }

    public class Player
    {
        public event EventHandler PlayerColorChanged;

        private Color PlayerColor;

        public event EventHandler CarColorsChanged;

        
        public string PlayerName { get; set; }
        /// <summary>
        /// Displayed under Name within a lobby instance. Possible values: string or null.
        /// </summary>
        public string TeamName { get; set; }
        public Controller Controller { get; set; }

        /// <summary>
        /// The setter raises PlayerColorChanged on every assignment, even when the color is
        /// unchanged.
        /// </summary>
        public Color playerColor {
            get
            {
                return PlayerColor;
            }
            set
            {
                PlayerColor = value;
                if (PlayerColorChanged != null)
                {
                    PlayerColorChanged(this, EventArgs.Empty);
                }
            }
        }
        private Car Car;

        /// <summary>
        /// Each assignment subscribes to the assigned car's CarColorsChanged, so the value must be
        /// non-null.
        /// </summary>
        public Car car
        {
            get
            {
                return Car;
            }
            set
            {
                Car = value;

                Car.CarColorsChanged += Car_CarColorsChanged;
            }
        }

        /// <summary>
        /// Re-raises with the player as sender, so listeners see which player's car changed rather
        /// than the car object.
        /// </summary>
        private void Car_CarColorsChanged(object sender, EventArgs e)
        {
            if (CarColorsChanged != null)  
            {
                CarColorsChanged(this, EventArgs.Empty);
            }
        }
    }
}
