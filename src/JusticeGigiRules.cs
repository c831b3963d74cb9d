/*
 * Tracks per-round triggers for star eyes and a ramping gaze weight, and offers stateless checks
 * for ladders, loot piles and suit names. NoticeLoot and Ship extend a shared star deadline that
 * Stars reads, and Near drives the gaze. NewRound clears everything, while ResetTransient clears
 * only the timers and the gaze.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JusticeSuit
{
    public sealed class JusticeGigiRules
    {
        private readonly HashSet<int> discovered=new HashSet<int>();
        private double entry=-100d,starsUntil=-100d,nearStarted=-100d;
        private int nearKey=int.MinValue;
        private bool seeded,inside,shipUsed;
        private float gaze;

        public bool ShipReactionUsed{get{return shipUsed;}}
        public float GazeWeight{get{return gaze;}}

        /// <summary>
        /// Only the first seed counts, so a later call cannot turn a standing position into an
        /// entry.
        /// </summary>
        public void SeedShip(bool value) { if(!seeded){seeded=true;inside=value;} }

        public void NewRound(bool isInside)
        {
            discovered.Clear();
            shipUsed=false;
            starsUntil=entry=-100d;
            inside=isInside;
            seeded=true;
            nearKey=int.MinValue;
            nearStarted=-100d;
            gaze=0f;
        }

        public bool NoticeLoot(int key,int value,int threshold,double now,float seconds)
        {
            // Each key triggers once per round and only above the threshold. The deadline only
            // grows: now 10 with 3 s, then now 11 with 1 s, leaves it at 13.
            if (value<=threshold || !discovered.Add(key)) return false;
            starsUntil=Math.Max(starsUntil,now+seconds);
            return true;
        }

        public void Ship(bool isInside,bool seesPile,double now,float seconds)
        {
            // The first call only records where the wearer starts, so starting inside is not
            // counted as an entry.
            if (!seeded){SeedShip(isInside);return;}
            if (isInside && !inside) entry=now;
            inside=isInside;
            // One reaction per round, and only within seconds of entering. Stars end at entry plus
            // seconds, e.g. entry 20, window 4 and the pile seen at 22 give stars until 24.
            if (isInside && !shipUsed && seesPile && now>=entry && now<entry+seconds)
            {
                shipUsed=true;
                starsUntil=Math.Max(starsUntil,entry+seconds);
            }
        }

        public bool Stars(double now){return now<starsUntil;}

        public void Near(int targetKey,bool eligible,double now,float delta,float dwell,float ramp)
        {
            if (!eligible)
            {
                nearKey=int.MinValue;nearStarted=-100d;gaze=0f;
                return;
            }
            // Switching targets restarts the dwell timer and the gaze.
            if (nearKey!=targetKey){nearKey=targetKey;nearStarted=now;gaze=0f;}
            float desired=now-nearStarted>=dwell?1f:0f;
            // Gaze eases toward 1 once the dwell time has passed, with ramp as the time constant:
            // ramp 0.5 and delta 0.1 close about 18% of the gap.
            gaze=Mathf.Lerp(gaze,desired,
                1f-Mathf.Exp(-Mathf.Clamp(delta,0f,.1f)/Mathf.Max(.1f,ramp)));
        }

        public void ResetTransient()
        {
            starsUntil=entry=-100d;
            nearKey=int.MinValue;nearStarted=-100d;gaze=0f;
        }

        public static bool Ladder(bool wearerClimbing,bool otherClimbing,
            bool sameLadder,float horizontalDistance,float aboveDistance,float maximumDistance)
        {
            // The horizontal distance may be at most 0.75, and the vertical offset must exceed
            // 0.25 and not exceed maximumDistance.
            return wearerClimbing && otherClimbing && sameLadder &&
                horizontalDistance<=0.75f && aboveDistance>0.25f &&
                aboveDistance<=maximumDistance;
        }

        public static bool Pile(int count,int value,int minimumCount,int minimumValue)
        {
            return count>=minimumCount && value>=minimumValue;
        }

        public static string NormalizeSuit(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var builder=new System.Text.StringBuilder();
            // Keeps letters and digits and lowercases them, e.g. "Justice Suit-2" gives
            // "justicesuit2".
            foreach (char c in value) if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }

        public static bool SuitMatches(string suit,string[] tokens)
        {
            string normalized=NormalizeSuit(suit);
            foreach (string token in tokens)
            {
                string fragment=NormalizeSuit(token.Trim());
                // Tokens that normalize to empty are skipped, and a match is a substring test.
                if (fragment.Length>0 && normalized.Contains(fragment)) return true;
            }
            return false;
        }
    }
}
