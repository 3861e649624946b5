/*
 * Limits how many portal requests may be made within a sliding 60-second window, with one shared
 * instance allowing 100 for the mirror and the cloud sync. Darf stores the time of each grant in a queue and, under a lock, forgets
 * entries older than a minute before checking the count.
 */
using System;
using System.Collections.Generic;

namespace VallaVel
{
    // Globale Drossel: höchstens N Anfragen ans Portal pro Minute.
    public sealed class Drossel
    {
        public static readonly Drossel Gemeinsam = new Drossel(100);

        private int grenze;
        private readonly Queue<DateTime> zeiten;

        public Drossel(int jeMinute)
        {
            grenze = jeMinute;
            zeiten = new Queue<DateTime>();
        }

        // true, wenn noch eine Anfrage erlaubt ist.
        public bool Darf(DateTime? jetzt = null)
        {
            var t = jetzt ?? DateTime.UtcNow;

            lock (zeiten)
            {
                // Alles, was länger als eine Minute her ist, wird vergessen.
                while (zeiten.Count > 0 && (t - zeiten.Peek()).TotalSeconds > 60)
                {
                    zeiten.Dequeue();
                }

                // A refused call records nothing. With 100 grants at 0 s, a call at 60 s is still
                // refused because those entries are not older than 60 s. A call at 60.1 s
                // succeeds.
                if (zeiten.Count >= grenze)
                {
                    return false;
                }

                zeiten.Enqueue(t);
                return true;
            }
        }
    }
}
