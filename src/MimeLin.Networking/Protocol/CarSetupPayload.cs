using UnityEngine;
using MimeLin.Vehicle.Config;

namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// What one machine's garage amounts to, carried to another machine.
    /// </summary>
    /// <remarks>
    /// Before this existed, the client piloted from whatever inspector value the
    /// scene happened to hold while the server always simulated the authored
    /// archetype — two machines driving different cars with nothing connecting them,
    /// which reads as network lag and is not.
    /// <para>
    /// Deliberately not a throttle or a steering curve: those are locked in the
    /// garage, and a seam that could carry them would carry a way around the lock
    /// the moment one player edited a packet.
    /// </para>
    /// Integers on the wire rather than floats: exact bytes, byte-exact tests, and
    /// no locale reading a comma as a separator.
    /// </remarks>
    public readonly struct CarSetupPayload
    {
        /// <summary>
        /// Seven 16-bit fields after the car id, 2 bytes each, make 14; the id string is not
        /// counted.
        /// </summary>
        public const int GeometrySizeInBytes = 14;

        // Tenths of a degree and hundredths of a metre, the same conventions
        // <see cref="QuantizedCarState"/> uses, so a glance at a packet traces to one
        // unit table.
        private const float DegreeScale = 10f;

        /// <summary>
        /// In tenths these bounds are 100 and 750, so a lock built by From is never 0 and never
        /// reads as factory.
        /// </summary>
        public const float MinimumLockDegrees = 10f;
        public const float MaximumLockDegrees = 75f;

        public readonly string CarId;
        public readonly ushort LockTenths;
        public readonly short CamberTenths;

        // Caster follows camber as a packet field rather than a stored property: a
        // payload already in flight must keep meaning what it meant when it was
        // built, even if the range on either side changes between releases.
        public readonly ushort CasterTenths;

        // Track, not just camber, because the value carried was decoration until
        // something consumed it — a seam that silently drops tuning is the bug.
        public readonly ushort TrackMillimetres;

        // Drivetrain and feel. Hundredths where the scale is small (ratios, the
        // 0..1 powerband) so a total gear ratio keeps a full decimal.
        public readonly ushort FinalDriveHundredths;
        public readonly ushort PowerbandHundredths;
        public readonly ushort ThrottleResponseHundredths;

        public CarSetupPayload(
            string carId,
            ushort lockTenths,
            short camberTenths,
            ushort casterTenths = 0,
            ushort trackMillimetres = 0,
            ushort finalDriveHundredths = 0,
            ushort powerbandHundredths = 0,
            ushort throttleResponseHundredths = 0)
        {
            // Null becomes empty so HasCar and Write never see a null id.
            CarId = carId ?? string.Empty;
            LockTenths = lockTenths;
            CamberTenths = camberTenths;
            CasterTenths = casterTenths;
            TrackMillimetres = trackMillimetres;
            FinalDriveHundredths = finalDriveHundredths;
            PowerbandHundredths = powerbandHundredths;
            ThrottleResponseHundredths = throttleResponseHundredths;
        }

        /// <summary>
        /// No setup at all: the receiving machine keeps what it already has.
        /// </summary>
        /// <remarks>
        /// Not "all factory values" — a client that shipped no car id has no claim to
        /// say which car, only none. Treating this as empty rather than as defaults is
        /// what keeps an older or simpler client compatible with a newer server.
        /// </remarks>
        public static CarSetupPayload Factory => new CarSetupPayload(string.Empty, 0, 0);

        /// <summary>
        /// From clamps the lock to at least 100 tenths, so only Factory or a hand-built payload has
        /// a zero lock here.
        /// </summary>
        public bool IsFactory => LockTenths == 0 && FinalDriveHundredths == 0;

        public bool HasCar => !string.IsNullOrEmpty(CarId);

        /// <summary>
        /// Reads the garage-held geometry out of a definition.
        /// </summary>
        /// <remarks>
        /// The macro numbers — mass, power, grip — are deliberately not here: each
        /// client resolves them from its own authored asset, and the catalogue's
        /// whole point is that an entry cannot be rebalanced after it ships.
        /// </remarks>
        public static CarSetupPayload From(VehicleDefinition definition)
        {
            if (definition == null)
            {
                return Factory;
            }
            // Each value is rounded, then clamped to the range ApplyTo accepts, e.g. 32.46° lock
            // gives 325, camber -6..1° gives -60..10, a 0.08 m track increase gives 80, powerband
            // 0..1 gives 0..100, throttle gamma 0.4..2.5 gives 40..250.
            return new CarSetupPayload(
                definition.Id,
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.MaximumSteeringAngleDegrees * DegreeScale), Mathf.RoundToInt(MinimumLockDegrees * DegreeScale), Mathf.RoundToInt(MaximumLockDegrees * DegreeScale)),
                (short)Mathf.Clamp(Mathf.RoundToInt(definition.FrontCamberDegrees * DegreeScale), Mathf.RoundToInt(-6f * DegreeScale), Mathf.RoundToInt(1f * DegreeScale)),
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.FrontCasterDegrees * DegreeScale), Mathf.RoundToInt(3f * DegreeScale), Mathf.RoundToInt(12f * DegreeScale)),
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.FrontTrackIncrease * 1000f), 0, Mathf.RoundToInt(0.08f * 1000f)),
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.FinalDriveRatio * 100f), 0, 65535),
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.Powerband * 100f), 0, 100),
                (ushort)Mathf.Clamp(Mathf.RoundToInt(definition.ThrottleResponseGamma * 100f), Mathf.RoundToInt(0.4f * 100f), Mathf.RoundToInt(2.5f * 100f)));
        }

        /// <summary>
        /// Writes the carried values onto a garage-owned definition.
        /// </summary>
        /// <remarks>
        /// Only ever applied to the runtime copy a loadout already owns — the packet
        /// can change a car's setup, never the asset it was cloned from.
        /// </remarks>
        public void ApplyTo(VehicleDefinition definition)
        {
            // A factory payload leaves the definition untouched rather than resetting it.
            if (definition == null || IsFactory)
            {
                return;
            }
            definition.MaximumSteeringAngleDegrees = Mathf.Clamp(LockTenths / DegreeScale, MinimumLockDegrees, MaximumLockDegrees);
            definition.FrontCamberDegrees = Mathf.Clamp(CamberTenths / DegreeScale, -6f, 1f);
            // From never produces caster below 30 or throttle below 40, so zero can only mean the
            // field was not filled in, and the definition keeps its own value.
            if (CasterTenths > 0)
            {
                definition.FrontCasterDegrees = Mathf.Clamp(CasterTenths / DegreeScale, 3f, 12f);
            }
            // Track is always written and rebuilt from FactoryTrack, so a zero increase puts it
            // back to factory rather than leaving the previous tuning in place.
            definition.FrontTrack = definition.FactoryTrack + Mathf.Clamp(TrackMillimetres / 1000f, 0f, 0.08f);
            if (FinalDriveHundredths > 0)
            {
                definition.FinalDriveRatio = FinalDriveHundredths / 100f;
            }
            if (PowerbandHundredths > 0)
            {
                definition.SetPowerband(PowerbandHundredths / 100f);
            }
            if (ThrottleResponseHundredths > 0)
            {
                definition.ThrottleResponseGamma = Mathf.Clamp(ThrottleResponseHundredths / 100f, 0.4f, 2.5f);
            }
        }

        /// <summary>
        /// Builds an archetype from the catalogue by id, or <c>null</c> when the id
        /// is not something this build ships.
        /// </summary>
        /// <remarks>
        /// Falls back to <c>null</c> rather than to some default car: a client claiming
        /// an id the server does not recognise gets the server's own answer, which the
        /// garage then refuses like any other unowned or off-roster pick.
        /// </remarks>
        public VehicleDefinition CreateArchetype()
        {
            // An empty id has no preset to look up.
            if (!HasCar)
            {
                return null;
            }
            VehiclePresets.Preset[] presets = VehiclePresets.All;
            for (int i = 0; i < presets.Length; i++)
            {
                VehiclePresets.Preset candidate = presets[i];
                if (candidate.Id == CarId)
                {
                    return VehiclePresets.CreateInstance(ref candidate);
                }
            }
            return null;
        }

        /// <summary>
        /// Field order here must match Read exactly. The stream holds no field tags, so swapping
        /// two ushorts still decodes but gives wrong values.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            writer.WriteString(CarId);
            writer.WriteUShort(LockTenths);
            writer.WriteShort(CamberTenths);
            writer.WriteUShort(CasterTenths);
            writer.WriteUShort(TrackMillimetres);
            writer.WriteUShort(FinalDriveHundredths);
            writer.WriteUShort(PowerbandHundredths);
            writer.WriteUShort(ThrottleResponseHundredths);
        }

        public static CarSetupPayload Read(ref PacketReader reader)
        {
            return new CarSetupPayload(
                reader.ReadString(),
                reader.ReadUShort(),
                reader.ReadShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort(),
                reader.ReadUShort());
        }
    }
}
