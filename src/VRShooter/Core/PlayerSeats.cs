using System;
using Unity.Netcode;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// The per-seat ledger for a co-op run, shared by the solo game (one seat) and the client/
    /// server game (up to four). Every death and every extra life passes through
    /// <see cref="Spend"/> / <see cref="Grant"/>; replicated state arrives through
    /// <see cref="ApplyReplicated"/> and <see cref="ApplyReplicatedScore"/>.
    /// </summary>
    public sealed class PlayerSeats
    {
        /// <summary>A steal never takes a donor's last life; they must still be playing to bring in their friend.</summary>
        public const int MinimumDonorRemainder = 1;

        /// <summary>The most players a session can seat.</summary>
        public const int MaxSeats = 4;

        private readonly Seat[] _seats = new Seat[MaxSeats];
        private int _startingLives = 3;
        private int _firstExtraLifeScore = int.MaxValue;

        /// <summary>The repeat-extra-life interval, fixed by <see cref="ResetRun"/>; 0 means no repeat.</summary>
        private int _repeatExtraLifeScore;

        public event Action<int> OnSeatChanged;
        public event Action<int> OnSeatScoreChanged;
        public event Action<int, int> OnSeatEarnedExtend;
        public event Action<int> OnSeatEliminated;
        public event Action<int> OnSeatRevived;

        /// <summary>The lives a fresh player arrives on the run with.</summary>
        public int StartingLives => _startingLives;

        /// <summary>
        /// Opens a run. <paramref name="firstExtraLifeScore"/> is the score of the first extra
        /// life; <paramref name="repeatExtraLifeScore"/> is the interval after it. Either may be
        /// <c>0</c> to mean "never".
        /// </summary>
        public void ResetRun(int startingLives, int firstExtraLifeScore, int repeatExtraLifeScore)
        {
            _startingLives = Mathf.Max(1, startingLives);
            // A non-positive first threshold becomes int.MaxValue, which a score never reaches, so
            // no extra life is ever awarded.
            _firstExtraLifeScore = firstExtraLifeScore > 0 ? firstExtraLifeScore : int.MaxValue;
            _repeatExtraLifeScore = Mathf.Max(0, repeatExtraLifeScore);
            for (var i = 0; i < _seats.Length; i++)
                _seats[i] = default;
        }

        /// <summary>Seats a player on a fresh run (idempotent — an already-seated player keeps their lives).</summary>
        public void EnsureSeat(int seat)
        {
            // A seat that is already occupied keeps its lives and score; only ResetRun clears it.
            if (!InRange(seat) || _seats[seat].Occupied) return;
            _seats[seat].Occupied = true;
            _seats[seat].Lives = _startingLives;
            _seats[seat].Eliminated = false;
            _seats[seat].Score = 0;
            _seats[seat].NextExtraLife = _firstExtraLifeScore;
            Raise(OnSeatChanged, seat);
        }

        public bool IsOccupied(int seat) => InRange(seat) && _seats[seat].Occupied;

        /// <summary>A seat's lives (its own ledger row, not the team pool). 0 for an unseated seat.</summary>
        public int Get(int seat) => InRange(seat) ? _seats[seat].Lives : 0;

        /// <summary>A seat's own running score. 0 for an unseated seat.</summary>
        public int GetScore(int seat) => InRange(seat) ? _seats[seat].Score : 0;

        /// <summary>The sum of every seated player's score.</summary>
        public int TeamScore
        {
            get
            {
                var total = 0;
                for (var i = 0; i < _seats.Length; i++)
                    if (_seats[i].Occupied)
                        total += _seats[i].Score;
                return total;
            }
        }

        /// <summary>Credits a kill to a seat and crosses any extra-life thresholds it passes.</summary>
        public void AddScore(int seat, int amount, int maximumLives)
        {
            if (!InRange(seat) || amount <= 0) return;
            EnsureSeat(seat);
            _seats[seat].Score += amount;
            Raise(OnSeatScoreChanged, seat);

            // Loops rather than checks once, so a single large award can cross several thresholds:
            // first 1000, repeat 500, score 0 to 2100 crosses 1000, 1500 and 2000 and grants up to
            // three lives.
            while (_seats[seat].Score >= _seats[seat].NextExtraLife)
            {
                var threshold = _seats[seat].NextExtraLife;
                // The threshold advances even when the seat is at the lives cap, so a capped
                // player forfeits that life rather than banking it for later.
                _seats[seat].NextExtraLife = _repeatExtraLifeScore > 0 ? threshold + _repeatExtraLifeScore : int.MaxValue;
                if (_seats[seat].Lives < Mathf.Max(1, maximumLives))
                {
                    Grant(seat, 1, maximumLives);
                    OnSeatEarnedExtend?.Invoke(seat, threshold);
                }
            }
        }

        /// <summary>
        /// Applies a score replicated from a seat <b>on another machine</b>. Does not advance the
        /// thresholds — those are already consumed on the owning machine, and granting an extra
        /// life off a resend would double-count it.
        /// </summary>
        public void ApplyReplicatedScore(int seat, int score)
        {
            // Only the score is copied in; NextExtraLife stays where it is, so this mirror never
            // awards extra lives off replicated scores.
            if (!InRange(seat) || _seats[seat].Score == score) return;
            if (!_seats[seat].Occupied) _seats[seat].NextExtraLife = _firstExtraLifeScore;
            _seats[seat].Occupied = true;
            _seats[seat].Score = score;
            Raise(OnSeatScoreChanged, seat);
        }

        public bool IsEliminated(int seat) => InRange(seat) && _seats[seat].Eliminated;

        /// <summary>How many seats are actually playing the run.</summary>
        public int OccupiedCount
        {
            get
            {
                var count = 0;
                for (var i = 0; i < _seats.Length; i++)
                    if (_seats[i].Occupied) count++;
                return count;
            }
        }

        /// <summary>True when at least one player is seated and every seated player is eliminated.</summary>
        public bool AllEliminated
        {
            get
            {
                var any = false;
                for (var i = 0; i < _seats.Length; i++)
                {
                    if (!_seats[i].Occupied) continue;
                    any = true;
                    // One living seated player is enough to return false; with no seated players
                    // the result is false, not true.
                    if (!_seats[i].Eliminated) return false;
                }
                return any;
            }
        }

        /// <summary>
        /// Spends one of a seat's own lives on a death. Returns false when that seat had nothing to
        /// lose or has just lost its last life.
        /// </summary>
        public bool Spend(int seat)
        {
            if (!InRange(seat)) return false;
            EnsureSeat(seat);
            if (_seats[seat].Eliminated) return false;

            // The floor at zero means a seat that somehow has zero lives without being eliminated
            // still ends up eliminated on its next death.
            _seats[seat].Lives = Mathf.Max(0, _seats[seat].Lives - 1);
            if (_seats[seat].Lives <= 0)
            {
                _seats[seat].Eliminated = true;
                Raise(OnSeatChanged, seat);
                Raise(OnSeatEliminated, seat);
                return false;
            }
            Raise(OnSeatChanged, seat);
            return true;
        }

        public void Grant(int seat, int count, int maximum)
        {
            if (!InRange(seat) || count <= 0) return;
            EnsureSeat(seat);
            var wasEliminated = _seats[seat].Eliminated;
            // The cap is at least 1, so a grant always revives an eliminated seat even when the
            // maximum passed in is 0 or less.
            _seats[seat].Lives = Mathf.Clamp(_seats[seat].Lives + count, 0, Mathf.Max(1, maximum));
            if (_seats[seat].Lives > 0) _seats[seat].Eliminated = false;
            Raise(OnSeatChanged, seat);
            if (wasEliminated && !_seats[seat].Eliminated) Raise(OnSeatRevived, seat);
        }

        public int ReviveEliminated(int livesEach, int maximum)
        {
            var changed = 0;
            for (var i = 0; i < _seats.Length; i++)
            {
                if (!_seats[i].Occupied || !_seats[i].Eliminated) continue;
                // Each revived seat gets at least one life even when livesEach is 0 or negative;
                // the return value counts seats revived, not lives given.
                Grant(i, Mathf.Max(1, livesEach), maximum);
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Revives an eliminated seat with one life taken from the living seat that has the most
        /// lives to spare (the lowest such seat on a tie).
        /// </summary>
        public bool TrySteal(int intoSeat, int maximum, out int donorSeat)
        {
            donorSeat = -1;
            if (!InRange(intoSeat) || !_seats[intoSeat].Occupied) return false;
            if (!_seats[intoSeat].Eliminated) return false; // only a dead player can be revived by a steal

            // Picks the donor with the most lives; the strict greater-than keeps the lowest seat
            // on a tie. A donor must hold at least MinimumDonorRemainder + 1 lives, so with the
            // minimum at 1 a seat on one life is never chosen.
            for (var i = 0; i < _seats.Length; i++)
                if (i != intoSeat && _seats[i].Occupied && !_seats[i].Eliminated
                    && _seats[i].Lives - 1 >= MinimumDonorRemainder
                    && (donorSeat < 0 || _seats[i].Lives > _seats[donorSeat].Lives))
                    donorSeat = i;

            if (donorSeat < 0) return false;
            // The donor loses a life directly rather than through Spend, so no elimination check
            // runs; the donor rule above keeps it at one life or more.
            _seats[donorSeat].Lives -= 1;
            Raise(OnSeatChanged, donorSeat);
            Grant(intoSeat, 1, maximum);
            return true;
        }

        /// <summary>
        /// Uses the same donor rule as TrySteal without choosing a donor, so a true result means
        /// TrySteal will find one.
        /// </summary>
        public bool CanSteal(int intoSeat)
        {
            if (!InRange(intoSeat) || !_seats[intoSeat].Occupied || !_seats[intoSeat].Eliminated) return false;
            for (var i = 0; i < _seats.Length; i++)
                if (i != intoSeat && _seats[i].Occupied && !_seats[i].Eliminated && _seats[i].Lives - 1 >= MinimumDonorRemainder)
                    return true;
            return false;
        }

        /// <summary>
        /// Applies a replicated seat state from the host (every machine's mirror of the ledger).
        /// Raises no score/extra-life events — replication reports an answer, it does not
        /// re-decide an award that <see cref="AddScore"/> already made on the owning machine.
        /// </summary>
        public void ApplyReplicated(int seat, int lives, bool eliminated)
        {
            if (!InRange(seat)) return;
            // An unseated seat counts as not eliminated, so the first replicated state that
            // arrives already eliminated raises OnSeatEliminated.
            var wasEliminated = _seats[seat].Occupied && _seats[seat].Eliminated;
            var changed = !_seats[seat].Occupied || _seats[seat].Lives != lives || _seats[seat].Eliminated != eliminated;
            if (!_seats[seat].Occupied) _seats[seat].NextExtraLife = _firstExtraLifeScore;
            _seats[seat].Occupied = true;
            _seats[seat].Lives = Mathf.Max(0, lives);
            _seats[seat].Eliminated = eliminated;
            // The state is written even when nothing changed, so events fire only on a real
            // difference and a repeated resend raises nothing.
            if (!changed) return;
            Raise(OnSeatChanged, seat);
            if (wasEliminated && !eliminated) Raise(OnSeatRevived, seat);
            else if (!wasEliminated && eliminated) Raise(OnSeatEliminated, seat);
        }

        /// <summary>
        /// Fills a caller-owned list with the seats that are actually playing, ascending.
        /// </summary>
        public void CollectOccupied(System.Collections.Generic.List<int> into)
        {
            if (into == null) return;
            into.Clear();
            for (var i = 0; i < _seats.Length; i++)
                if (_seats[i].Occupied) into.Add(i);
        }

        private static bool InRange(int seat) => seat >= 0 && seat < MaxSeats;
        private static void Raise(Action<int> handler, int seat) => handler?.Invoke(seat);

        private struct Seat
        {
            public bool Occupied;
            public int Lives;
            public int Score;
            public int NextExtraLife;
            public bool Eliminated;
        }
    }
}
