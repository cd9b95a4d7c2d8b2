/*
 * Plain mutable records hold session state for hunting areas, trade legs, stall listings, ride
 * passengers, attack logs, observed players, purchase targets and script lines. Only two of them
 * carry logic. The area hit test uses a polygon once it has three or more vertices and a circle
 * otherwise. The passenger countdown label is recomputed from the local clock on each read. Fields
 * are public and unsynchronized, so callers handle any locking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TorleTia.Core
{
    public sealed class NamedTrainingArea
    {
        public string Name = "Alan 1";
        public float CenterX, CenterY;
        public int Radius = 55, PickRadius = 45;
        public bool UsePolygon;
        public int AutoSwitchLevel;
        /// <summary>
        /// The vertices are stored as (x, y) pairs; the list reference is fixed but its contents
        /// can be edited.
        /// </summary>
        public readonly List<Tuple<float, float>> Polygon = new List<Tuple<float, float>>();
        public string ScriptPath = "";
        public bool Enabled = true;

        /// <summary>
        /// With fewer than three vertices, or UsePolygon false, the test falls back to the circle
        /// even if vertices exist.
        /// </summary>
        public bool ContainsPoint(float wx, float wy)
        {
            if (UsePolygon && Polygon.Count >= 3)
            {
                bool inside = false;
                for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
                {
                    float xi = Polygon[i].Item1, yi = Polygon[i].Item2;
                    float xj = Polygon[j].Item1, yj = Polygon[j].Item2;
                    // An edge counts when its endpoints lie on opposite sides of wy and its
                    // crossing x lies right of wx; an odd number of crossings means inside.
                    bool intersect = ((yi > wy) != (yj > wy)) && (wx < (xj - xi) * (wy - yi) / ((yj - yi) == 0 ? 0.0001f : (yj - yi)) + xi);
                    if (intersect) inside = !inside;
                }
                return inside;
            }
            double dx = wx - CenterX, dy = wy - CenterY;
            // The radius is floored at 8, so with Radius 5 and centre (0,0), the point (6,0) at
            // distance 6 still counts as inside.
            return Math.Sqrt(dx * dx + dy * dy) <= Math.Max(8, Radius);
        }
    }

    public sealed class TradeLegSpec
    {
        public string StartTown = "Jangan";
        public string EndTown = "Donwhang";
        public string TransportName = "Ironclad Horse";
        public int StarOrQty = 5;
        public string Status = "Hazır";
    }

    public sealed class StallItemEntry
    {
        public byte StallSlot;
        public byte InvSlot;
        public uint RefObjId;
        public string ItemName;
        public ushort Quantity;
        public ulong Price;
        public bool Enabled = true;
    }
    public sealed class TaxiPassenger
    {
        public string PlayerName;
        public DateTime ExpiresAt;
        public ulong PaidGold;
        public int KickWarnings;
        public bool Warned;
        public string RemainingLabel
        {
            get
            {
                var s = ExpiresAt - DateTime.Now;
                // The minutes come from the total, so 75 seconds left shows "01:15" and two hours
                // shows "120:00".
                return s.TotalSeconds <= 0 ? "Süre Doldu" : $"{(int)s.TotalMinutes:00}:{s.Seconds:00}";
            }
        }
    }

    public sealed class AttackLogEntry
    {
        public string Time;
        public string AttackerName;
        public string Action;
        public string Location;
    }

    public sealed class GearSpyPlayer
    {
        public uint UniqueId;
        public string Name;
        public string GuildName = "";
        public int EstimatedLevel;
        public float WorldX, WorldY;
        public readonly List<string> EquippedItems = new List<string>();
        public bool HasDevilSpirit;
        public DateTime LastSeen = DateTime.Now;
    }

    public sealed class CustomTownBuyEntry
    {
        public uint RefObjId;
        public string ItemName;
        public byte TabIndex;
        public byte SlotIndex;
        public string NpcKind;
        public int TargetQuantity;
        public bool Enabled;
    }

    public sealed class ScriptLineCommand
    {
        public string Verb;
        public string[] Args;
        public string Raw;
    }

}
