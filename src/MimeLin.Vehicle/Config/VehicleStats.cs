using UnityEngine;

namespace MimeLin.Vehicle.Config
{
    /// <summary>
    /// The car in five bars: engine + drivetrain → acceleration and top speed;
    /// tyres + centre of mass → cornering; footprint → paint width; first-gear
    /// wheel force against driven-axle grip → looseness.
    /// Each bar runs 0–10 between the range the roster actually spans.
    /// </summary>
    public readonly struct VehicleStats
    {
        // Normalisation window — fixed across the roster, so bars stay comparable.
        public const float SlowestSprintSeconds = 19f;
        /// <summary>
        /// Sprint and top-speed windows are in m/s and seconds; fewer seconds fills more of the
        /// bar.
        /// </summary>
        public const float FastestSprintSeconds = 9f;
        public const float SlowestTopSpeed = 44.444447f;
        public const float FastestTopSpeed = 100f;
        public const float LeastCorneringG = 0.82f;
        public const float MostCorneringG = 1f;
        public const float NarrowestPaint = 2.8f;
        public const float WidestPaint = 4.4f;
        public const float TamestExcess = 1.5f;
        public const float WildestExcess = 6.5f;

        public readonly float SprintSeconds;
        public readonly float TopSpeed;
        public readonly float CorneringG;
        public readonly float PaintWidth;
        public readonly float Excess;

        public VehicleStats(float sprintSeconds, float topSpeed,
                            float corneringG, float paintWidth, float excess)
        {
            SprintSeconds = sprintSeconds;
            TopSpeed = topSpeed;
            CorneringG = corneringG;
            PaintWidth = paintWidth;
            Excess = excess;
        }

        /// <summary>
        /// InverseLerp accepts zero above ten, so reversed windows work, and results clamp to 0–10.
        /// Example: a 14 s sprint gives (19−14)/(19−9) = 0.5, so 5.
        /// </summary>
        static float Bar(float value, float zero, float ten) =>
            Mathf.Clamp(Mathf.InverseLerp(zero, ten, value) * 10f, 0f, 10f);

        public float AccelerationBar => Bar(SprintSeconds, SlowestSprintSeconds, FastestSprintSeconds);
        public float TopSpeedBar => Bar(TopSpeed, SlowestTopSpeed, FastestTopSpeed);
        public float CorneringBar => Bar(CorneringG, LeastCorneringG, MostCorneringG);
        public float PaintBar => Bar(PaintWidth, NarrowestPaint, WidestPaint);
        public float LooseBar => Bar(Excess, TamestExcess, WildestExcess);

        /// <summary>
        /// What the bars should say, taken from the numbers the simulation
        /// actually uses.
        /// </summary>
        public static VehicleStats Of(VehicleDefinition car)
        {
            // A null car yields all-zero stats rather than throwing.
            if (car == null) return default;

            // Grip of half the car's weight, standing in for the driven axle. Example: friction 1,
            // mass 1200 kg gives 5886 N.
            float halfMu = car.FrictionCoefficient * car.Mass * 9.81f * 0.5f;

            // Top speed: where engine power meets drag and rolling resistance,
            // capped by the rev limit in top gear. Sprint: step the car up to
            // 150 km/h with drive force limited by driven-axle grip.
            float enginePowerWatts = car.PeakEngineTorque * 2f * Mathf.PI * car.PeakTorqueRpm / 60f;
            // Bisection between 5 and 150 m/s; 48 halvings exceed float precision, and the result
            // never leaves that range.
            float lowRolling = 5f, highRolling = 150f;
            for (int i = 0; i < 48; i++)
            {
                float speed = (lowRolling + highRolling) * 0.5f;
                // Speed is at least 5 here, so this never divides by zero.
                float driveForce = enginePowerWatts / speed;
                float resistance = car.AeroDragCoefficient * speed * speed
                                 + car.RollingResistanceCoefficient * car.Mass * 9.81f;
                if (driveForce > resistance) lowRolling = speed; else highRolling = speed;
            }
            float[] gears = car.GearRatios;
            // With no gear ratios, a 1:1 top gear is assumed.
            float highestGear = gears != null && gears.Length > 0 ? gears[gears.Length - 1] : 1f;
            // Redline rpm to wheel rad/s through the overall ratio, times radius for m/s; the 0.01
            // floor keeps a zero ratio from dividing by zero.
            float revLimitedRolling = 2f * Mathf.PI * car.RedlineRpm / 60f
                                    / Mathf.Max(0.01f, highestGear * car.FinalDriveRatio)
                                    * car.DrivenWheelRadius;
            float rollingSpeed = Mathf.Min(lowRolling, revLimitedRolling);
            float elapsed = 0f, speedMs = 0f;
            // 150 km/h expressed in m/s; the 60 s cap ends the loop for cars that never get there.
            while (speedMs < 41.666668f && elapsed < 60f)
            {
                // The 2 m/s floor keeps power/speed finite at rest; force never exceeds the
                // half-weight grip.
                float driveForce = Mathf.Min(enginePowerWatts / Mathf.Max(speedMs, 2f), halfMu);
                float resistance = car.AeroDragCoefficient * speedMs * speedMs
                                 + car.RollingResistanceCoefficient * car.Mass * 9.81f;
                // Fixed 50 Hz explicit Euler step.
                speedMs += (driveForce - resistance) / car.Mass * (1f / 50f);
                elapsed += 1f / 50f;
                // A car that cannot move forward reports 60 s, the cap.
                if (speedMs <= 0f) { elapsed = 60f; break; }
            }

            // Lateral grip derated for load transfer.
            float comFraction = car.CenterOfMassHeight / Mathf.Max(0.5f, car.FrontTrack);
            float gripG = car.FrictionCoefficient
                        * (1f - 0.8f * comFraction * comFraction);

            // Paint width: the body making the widest arc, corner to corner.
            float paint = Mathf.Sqrt(car.FootprintLength * car.FootprintLength
                                     + car.FootprintWidth * car.FootprintWidth);

            // Looseness: wheel force in first gear over driven-axle grip.
            float mostPushingGear = gears != null && gears.Length > 0 ? gears[0] : 1f;
            float launchForce = car.PeakEngineTorque * mostPushingGear
                              * car.FinalDriveRatio * 0.9f / car.DrivenWheelRadius;
            // The floor of 1 keeps zero mass or friction from dividing by zero.
            float looseGs = launchForce / Mathf.Max(1f, halfMu);

            return new VehicleStats(elapsed, rollingSpeed, gripG, paint, looseGs);
        }
    }
}
