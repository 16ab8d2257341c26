using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Shared;
using MimeLin.Simulation;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Config;
using Input = MimeLin.Core.CarInput;

namespace MimeLin.Server
{
    /// <summary>
    /// <para>
    /// How many rooms can this server host? The only honest way to answer is to run them.
    /// </para>
    ///
    /// <para>
    /// This runs <b>N complete matches inside this process</b>, each filled with bots, and
    /// profiles the tick of all of them together.
    /// </para>
    /// </summary>
    public sealed class CapacityBenchmark
    {
        private const float TickSeconds = SimulationTickClock.FixedDeltaTime;

        private readonly VehicleDefinition _vehicle;
        private readonly System.Collections.Generic.List<MatchServer> _rooms =
            new System.Collections.Generic.List<MatchServer>();
        private readonly System.Collections.Generic.List<ServerBot[]> _bots =
            new System.Collections.Generic.List<ServerBot[]>();
        private readonly TickProfiler _profiler = new TickProfiler();

        public CapacityBenchmark(VehicleDefinition vehicle, int rooms, int botsPerRoom, StructuredLog log)
        {
            _vehicle = vehicle;
            Rooms = rooms;
            BotsPerRoom = botsPerRoom;

            for (int room = 0; room < rooms; room++)
            {
                // Only these three keys are answered; every other key gets null from the lookup.
                var match = new MatchServer(MatchConfiguration.FromLookup(key =>
                    key == "MATCH_ID" ? "bench-" + room
                  : key == "MATCH_TOKEN_SECRET" ? "benchmark"
                  : key == "MATCH_DURATION_SECONDS" ? "3600"
                  : null), vehicle, log);
                // Start, every join, then BeginRunning all happen at time zero, so every bot is
                // seated before the match runs.
                match.Start(0.0);

                var others = new ServerBot[botsPerRoom];
                for (int b = 0; b < botsPerRoom; b++)
                {
                    // The id must match the one SubmitInput builds from the same room and bot
                    // indices, or the bot's input goes to no seat.
                    match.Join("bot-" + room + "-" + b, 0.0);
                    others[b] = new ServerBot(b);
                }
                match.BeginRunning(0.0);
                _rooms.Add(match);
                _bots.Add(others);
            }
        }

        public int Rooms { get; }
        public int BotsPerRoom { get; }
        public TickProfiler Profiler => _profiler;

        /// <summary>Contacts since the benchmark began, warm-up included — a claim of throughput
        /// is only good weighed against how much work each tick really did.</summary>
        public long Contacts { get; private set; }

        /// <summary>Cells owned by either team when the run ended, summed over all rooms.</summary>
        public long PaintedCells { get; private set; }

        public void Run(int ticks, int warmupTicks = 120)
        {
            double now = 0;
            for (int i = 0; i < warmupTicks; i++)
            {
                // Time advances by the fixed tick, not by wall clock, so the simulated timeline
                // does not depend on how slowly each tick runs.
                now += TickSeconds;
                StepAllRooms(now, TickSeconds, measure: false);
            }

            // The profiler window begins after warm-up, so warm-up ticks never enter the timings.
            _profiler.Begin();
            for (int i = 0; i < ticks; i++)
            {
                now += TickSeconds;
                _profiler.BeginTick();
                StepAllRooms(now, TickSeconds, measure: true);
                _profiler.EndTick();
            }
            _profiler.End();

            // This adds to the running total, so calling Run twice sums both runs.
            foreach (MatchServer room in _rooms)
                PaintedCells += room.Paint.Grid.CellsOwnedBy(CellOwner.Blue) + room.Paint.Grid.CellsOwnedBy(CellOwner.Red);
        }

        /// <summary>
        /// One tick of every room: bots sampled and their input submitted, the room advanced and
        /// its contacts counted; the simulation stages are profiled only when measuring.
        /// </summary>
        private void StepAllRooms(double now, double step, bool measure)
        {
            for (int r = 0; r < _rooms.Count; r++)
            {
                MatchServer room = _rooms[r];
                ServerBot[] bots = _bots[r];

                for (int b = 0; b < bots.Length; b++)
                {
                    CarInput input = bots[b].Sample(room.ElapsedMatchSeconds);
                    // Input is aimed at the next tick, so it is consumed by the Advance that
                    // follows.
                    room.SubmitInput("bot-" + r + "-" + b, room.Simulation.CurrentTick.Next, input, now);
                }
                if (measure)
                {
                    room.Simulation.StageBegin = _profiler.BeginStage;
                    room.Simulation.StageEnd = EndProfilerStage;
                }
                room.Advance(step, now);
                Contacts += room.Simulation.LastStepContacts;
                // The stage hooks are cleared after every room, so warm-up steps never call into
                // the profiler.
                room.Simulation.StageBegin = null;
                room.Simulation.StageEnd = null;
            }
        }

        public string ToJson(string label)
        {
            var sb = new StringBuilder(768);
            sb.Append("{\"benchmark\":\"").Append(label).Append('"');
            sb.Append(",\"rooms\":").Append(Rooms);
            sb.Append(",\"botsPerRoom\":").Append(BotsPerRoom);
            sb.Append(",\"cellSizeMeters\":").Append(0.1f.ToString("F2", CultureInfo.InvariantCulture));
            sb.Append(",\"contacts\":").Append(Contacts);
            sb.Append(",\"paintedCells\":").Append(PaintedCells);
            sb.Append(",\"gridBytes\":").Append(4194304L * Rooms);
            sb.Append(",\"profile\":").Append(_profiler.ToJson());
            sb.Append('}');
            return sb.ToString();
        }

        public override string ToString()
            => Rooms + " room(s) x " + BotsPerRoom + " bots" + Environment.NewLine +
               _profiler + Environment.NewLine +
               "contacts " + Contacts + "   painted cells " + PaintedCells;

        /// <summary>
        /// Stage 0 maps to Physics; every other stage index maps to Paint.
        /// </summary>
        private void EndProfilerStage(int stage) => _profiler.EndStage(stage == 0 ? _profiler.Physics : _profiler.Paint);
    }
}
