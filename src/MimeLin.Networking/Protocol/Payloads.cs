/*
 * Fixed-layout wire payloads for clock sync and car simulation: ping and pong carry timestamps,
 * sequences and ticks, while the two quantized structs turn float car input and car state into
 * integers at set scales and back again. Each struct's Write emits its fields in declaration
 * order, and its Read passes reader calls to the constructor in that same order; C# evaluates
 * arguments left to right, so the read order is the wire order. A value sent through From, Write,
 * Read and back comes out rounded to the step of its scale and clamped to the range of its integer
 * type.
 */
using MimeLin.Core;
using MimeLin.Simulation;

namespace MimeLin.Networking.Protocol
{

    /// <summary>
    /// An eight-byte timestamp followed by two 32-bit values, 16 bytes on the wire.
    /// </summary>
    public readonly struct PingPayload
    {
        public readonly long ClientSendTimestampMilliseconds;
        public readonly uint ClientSequence;
        public readonly uint LastServerTickSeen;

        public PingPayload(long clientSendTimestampMilliseconds, uint clientSequence, uint lastServerTickSeen)
        {
            ClientSendTimestampMilliseconds = clientSendTimestampMilliseconds;
            ClientSequence = clientSequence;
            LastServerTickSeen = lastServerTickSeen;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteLong(ClientSendTimestampMilliseconds);
            writer.WriteUInt(ClientSequence);
            writer.WriteUInt(LastServerTickSeen);
        }

        public static PingPayload Read(ref PacketReader reader)
            => new PingPayload(reader.ReadLong(), reader.ReadUInt(), reader.ReadUInt());
    }

    /// <summary>
    /// Echoes the client's timestamp and sequence beside the server's receive and send times, so a
    /// receiver can take the server's hold time (send minus receive) out of the measured round
    /// trip; 32 bytes on the wire.
    /// </summary>
    public readonly struct PongPayload
    {
        public readonly long EchoedClientTimestampMilliseconds;
        public readonly long ServerReceiveTimestampMilliseconds;
        public readonly long ServerSendTimestampMilliseconds;
        public readonly uint ServerTick;
        public readonly uint EchoedClientSequence;

        public PongPayload(
            long echoedClientTimestampMilliseconds,
            long serverReceiveTimestampMilliseconds,
            long serverSendTimestampMilliseconds,
            uint serverTick,
            uint echoedClientSequence)
        {
            EchoedClientTimestampMilliseconds = echoedClientTimestampMilliseconds;
            ServerReceiveTimestampMilliseconds = serverReceiveTimestampMilliseconds;
            ServerSendTimestampMilliseconds = serverSendTimestampMilliseconds;
            ServerTick = serverTick;
            EchoedClientSequence = echoedClientSequence;
        }

        public void Write(ref PacketWriter writer)
        {
            writer.WriteLong(EchoedClientTimestampMilliseconds);
            writer.WriteLong(ServerReceiveTimestampMilliseconds);
            writer.WriteLong(ServerSendTimestampMilliseconds);
            writer.WriteUInt(ServerTick);
            writer.WriteUInt(EchoedClientSequence);
        }

        public static PongPayload Read(ref PacketReader reader)
            => new PongPayload(
                reader.ReadLong(),
                reader.ReadLong(),
                reader.ReadLong(),
                reader.ReadUInt(),
                reader.ReadUInt());
    }

    /// <summary>
    /// A tick's `CarInput` quantized for the wire.
    /// </summary>
    public readonly struct QuantizedCarInput
    {
        /// <summary>
        /// A four-byte tick plus six one- or two-byte fields makes 11 bytes, matching the writes in
        /// Write.
        /// </summary>
        public const int SizeInBytes = 4 + 1 + 1 + 1 + 1 + 1 + 2;
        /// <summary>
        /// Steering maps -1..1 onto -127..127; the clamp in From never produces -128, which keeps
        /// the range symmetric.
        /// </summary>
        private const float SteeringScale = 127f;
        /// <summary>
        /// Pedals map 0..1 onto the full byte range 0..255.
        /// </summary>
        private const float PedalScale = 255f;

        public readonly uint Tick;
        public readonly sbyte Steering;
        public readonly byte Throttle;
        public readonly byte Brake;
        public readonly byte Handbrake;
        public readonly sbyte GearRequest;
        public readonly ushort Buttons;

        public QuantizedCarInput(uint tick, sbyte steering, byte throttle, byte brake, byte handbrake,
            sbyte gearRequest = 0, ushort buttons = 0)
        {
            Tick = tick;
            Steering = steering;
            Throttle = throttle;
            Brake = brake;
            Handbrake = handbrake;
            GearRequest = gearRequest;
            Buttons = buttons;
        }

        /// <summary>
        /// Each axis is scaled, rounded to the nearest integer and clamped to its type. Steering
        /// 0.25 gives 31.75, which rounds to 32. Steering -1.2 gives -152.4, which clamps to -127.
        /// Throttle 1.0 gives 255. GearRequest and Buttons are not filled here and stay at zero.
        /// </summary>
        public static QuantizedCarInput From(Tick tick, in CarInput input)
        {
            return new QuantizedCarInput(
                tick.Value,
                (sbyte)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(input.Steer * SteeringScale), -127, 127),
                (byte)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(input.Throttle * PedalScale), 0, 255),
                (byte)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(input.Brake * PedalScale), 0, 255),
                (byte)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(input.Handbrake * PedalScale), 0, 255));
        }

        /// <summary>
        /// Divides by the same scales, so a steering value of 32 comes back as about 0.252 rather
        /// than 0.25; gear request and buttons are left out of the CarInput built here.
        /// </summary>
        public CarInput ToCarInput()
            => new CarInput(
                Steering / SteeringScale,
                Throttle / PedalScale,
                Brake / PedalScale,
                Handbrake / PedalScale);

        /// <summary>
        /// Wraps the raw wire tick back into the Tick type that From unwrapped through tick.Value.
        /// </summary>
        public Tick TickNumber => new Tick(Tick);

        public void Write(ref PacketWriter writer)
        {
            writer.WriteUInt(Tick);
            writer.WriteSByte(Steering);
            writer.WriteByte(Throttle);
            writer.WriteByte(Brake);
            writer.WriteByte(Handbrake);
            writer.WriteSByte(GearRequest);
            writer.WriteUShort(Buttons);
        }

        public static QuantizedCarInput Read(ref PacketReader reader)
            => new QuantizedCarInput(
                reader.ReadUInt(),
                reader.ReadSByte(),
                reader.ReadByte(),
                reader.ReadByte(),
                reader.ReadByte(),
                reader.ReadSByte(),
                reader.ReadUShort());
    }

    /// <summary>
    /// A car's state quantized for the wire: millimetre positions, normalized
    /// rotations, centimetre-per-second velocities, per-wheel spin and engine
    /// state. Total is 44 bytes.
    /// </summary>
    public readonly struct QuantizedCarState
    {
        // position 3·4 = 12 ; rotation 4·2 = 8 ; velocities 6·2 = 12 ; wheels 4·2 = 8 ; engine 1+2+1 = 4
        public const int SizeInBytes = 12 + 8 + 12 + 8 + 4;
        /// <summary>
        /// Engine rpm travels as whole rpm in an unsigned 16-bit field, clamped to 0..65535.
        /// </summary>
        private const float EngineRpmScale = 1f;
        /// <summary>
        /// Clutch clamp maps 0..1 onto a byte, 0..255.
        /// </summary>
        private const float ClutchClampScale = 255f;
        /// <summary>
        /// Positions go as 32-bit millimetres, so 12.3456 becomes 12346; the int range reaches
        /// roughly ±2.1 million units either side of zero.
        /// </summary>
        private const float PositionScale = 1000f;       // millimetres
        /// <summary>
        /// After normalizing, rotation components lie in -1..1, so this scale uses almost the whole
        /// short range.
        /// </summary>
        private const float RotationScale = 32767f;
        /// <summary>
        /// Scaled by 100 into a short, linear velocity spans about ±327.67 per axis, and faster
        /// values clamp.
        /// </summary>
        private const float LinearVelocityScale = 100f;  // centimetres per second
        /// <summary>
        /// Angular velocity spans about ±32.767 per axis, in steps of 0.001.
        /// </summary>
        private const float AngularVelocityScale = 1000f;
        /// <summary>
        /// Wheel spin moves in steps of 0.1 and spans about ±3276.7.
        /// </summary>
        private const float WheelSpinScale = 10f;

        public readonly int PositionXMillimetres;
        public readonly int PositionYMillimetres;
        public readonly int PositionZMillimetres;
        public readonly short RotationX, RotationY, RotationZ, RotationW;
        public readonly short LinearVelocityX, LinearVelocityY, LinearVelocityZ;
        public readonly short AngularVelocityX, AngularVelocityY, AngularVelocityZ;
        // Per-wheel angular velocity.
        public readonly short WheelFrontLeft, WheelFrontRight, WheelRearLeft, WheelRearRight;
        public readonly byte CurrentGear;
        public readonly ushort EngineRpm;
        public readonly byte ClutchClamp;

        private QuantizedCarState(
            int positionXMillimetres,
            int positionYMillimetres,
            int positionZMillimetres,
            short rotationX,
            short rotationY,
            short rotationZ,
            short rotationW,
            short linearVelocityX,
            short linearVelocityY,
            short linearVelocityZ,
            short angularVelocityX,
            short angularVelocityY,
            short angularVelocityZ,
            short wheelFrontLeft,
            short wheelFrontRight,
            short wheelRearLeft,
            short wheelRearRight,
            byte currentGear,
            ushort engineRpm,
            byte clutchClamp)
        {
            PositionXMillimetres = positionXMillimetres;
            PositionYMillimetres = positionYMillimetres;
            PositionZMillimetres = positionZMillimetres;
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
            RotationW = rotationW;
            LinearVelocityX = linearVelocityX;
            LinearVelocityY = linearVelocityY;
            LinearVelocityZ = linearVelocityZ;
            AngularVelocityX = angularVelocityX;
            AngularVelocityY = angularVelocityY;
            AngularVelocityZ = angularVelocityZ;
            WheelFrontLeft = wheelFrontLeft;
            WheelFrontRight = wheelFrontRight;
            WheelRearLeft = wheelRearLeft;
            WheelRearRight = wheelRearRight;
            CurrentGear = currentGear;
            EngineRpm = engineRpm;
            ClutchClamp = clutchClamp;
        }

        public static QuantizedCarState From(in CarState state)
        {
            // The quaternion is normalized first, so each component stays within -1..1 and fits
            // the short scale. A quaternion with length at most 1e-6 is replaced by identity
            // rather than divided by almost nothing.
            var rotation = state.Rotation;
            float rotationMagnitude = UnityEngine.Mathf.Sqrt(
                rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w);
            if (rotationMagnitude > 1e-6f)
                rotation = new UnityEngine.Quaternion(
                    rotation.x / rotationMagnitude, rotation.y / rotationMagnitude,
                    rotation.z / rotationMagnitude, rotation.w / rotationMagnitude);
            else
                rotation = UnityEngine.Quaternion.identity;

            // Arguments follow the private constructor's order exactly; swapping two lines of the
            // same type would still compile but would transpose fields.
            return new QuantizedCarState(
                UnityEngine.Mathf.RoundToInt(state.Position.x * PositionScale),
                UnityEngine.Mathf.RoundToInt(state.Position.y * PositionScale),
                UnityEngine.Mathf.RoundToInt(state.Position.z * PositionScale),
                ToShort(rotation.x * RotationScale),
                ToShort(rotation.y * RotationScale),
                ToShort(rotation.z * RotationScale),
                ToShort(rotation.w * RotationScale),
                ToShort(state.LinearVelocity.x * LinearVelocityScale),
                ToShort(state.LinearVelocity.y * LinearVelocityScale),
                ToShort(state.LinearVelocity.z * LinearVelocityScale),
                ToShort(state.AngularVelocity.x * AngularVelocityScale),
                ToShort(state.AngularVelocity.y * AngularVelocityScale),
                ToShort(state.AngularVelocity.z * AngularVelocityScale),
                ToShort(state.WheelAngularVelocity.FrontLeft * WheelSpinScale),
                ToShort(state.WheelAngularVelocity.FrontRight * WheelSpinScale),
                ToShort(state.WheelAngularVelocity.RearLeft * WheelSpinScale),
                ToShort(state.WheelAngularVelocity.RearRight * WheelSpinScale),
                state.CurrentGear,
                (ushort)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(state.EngineRpm * EngineRpmScale), 0, 65535),
                (byte)UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(state.ClutchClamp * ClutchClampScale), 0, 255));
        }

        public CarState ToCarState()
        {
            // The shorts divided by 32767 give a quaternion whose length is close to one but not
            // exact after rounding, so it is normalized again; an all-zero rotation decodes to
            // identity.
            var rotation = new UnityEngine.Quaternion(
                RotationX / RotationScale,
                RotationY / RotationScale,
                RotationZ / RotationScale,
                RotationW / RotationScale);
            float rotationMagnitude = UnityEngine.Mathf.Sqrt(
                rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w);
            rotation = rotationMagnitude > 1e-6f
                ? new UnityEngine.Quaternion(
                    rotation.x / rotationMagnitude, rotation.y / rotationMagnitude,
                    rotation.z / rotationMagnitude, rotation.w / rotationMagnitude)
                : UnityEngine.Quaternion.identity;

            // Each field is divided by the scale used in From, so values return at the precision
            // of their step, such as 12346 millimetres coming back as 12.346.
            return new CarState
            {
                Position = new UnityEngine.Vector3(
                    PositionXMillimetres / PositionScale,
                    PositionYMillimetres / PositionScale,
                    PositionZMillimetres / PositionScale),
                Rotation = rotation,
                LinearVelocity = new UnityEngine.Vector3(
                    LinearVelocityX / LinearVelocityScale,
                    LinearVelocityY / LinearVelocityScale,
                    LinearVelocityZ / LinearVelocityScale),
                AngularVelocity = new UnityEngine.Vector3(
                    AngularVelocityX / AngularVelocityScale,
                    AngularVelocityY / AngularVelocityScale,
                    AngularVelocityZ / AngularVelocityScale),
                WheelAngularVelocity = new WheelSpin
                {
                    FrontLeft = WheelFrontLeft / WheelSpinScale,
                    FrontRight = WheelFrontRight / WheelSpinScale,
                    RearLeft = WheelRearLeft / WheelSpinScale,
                    RearRight = WheelRearRight / WheelSpinScale,
                },
                // The wire carries wheel angular velocity only; the spin angle
                // is not sent.
                WheelSpinAngle = default,
                CurrentGear = CurrentGear,
                EngineRpm = EngineRpm / EngineRpmScale,
                ClutchClamp = ClutchClamp / ClutchClampScale,
            };
        }

        /// <summary>
        /// Writes 3 ints, 14 shorts, a byte, a ushort and a byte, so 12 + 28 + 1 + 2 + 1 = 44
        /// bytes, the figure in SizeInBytes; Read must consume the same sequence.
        /// </summary>
        public void Write(ref PacketWriter writer)
        {
            writer.WriteInt(PositionXMillimetres);
            writer.WriteInt(PositionYMillimetres);
            writer.WriteInt(PositionZMillimetres);
            writer.WriteShort(RotationX);
            writer.WriteShort(RotationY);
            writer.WriteShort(RotationZ);
            writer.WriteShort(RotationW);
            writer.WriteShort(LinearVelocityX);
            writer.WriteShort(LinearVelocityY);
            writer.WriteShort(LinearVelocityZ);
            writer.WriteShort(AngularVelocityX);
            writer.WriteShort(AngularVelocityY);
            writer.WriteShort(AngularVelocityZ);
            writer.WriteShort(WheelFrontLeft);
            writer.WriteShort(WheelFrontRight);
            writer.WriteShort(WheelRearLeft);
            writer.WriteShort(WheelRearRight);
            writer.WriteByte(CurrentGear);
            writer.WriteUShort(EngineRpm);
            writer.WriteByte(ClutchClamp);
        }

        public static QuantizedCarState Read(ref PacketReader reader)
            => new QuantizedCarState(
                reader.ReadInt(),
                reader.ReadInt(),
                reader.ReadInt(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadShort(),
                reader.ReadByte(),
                reader.ReadUShort(),
                reader.ReadByte());

        /// <summary>
        /// Rounds to the nearest integer and clamps to -32768..32767 before the cast, so an
        /// out-of-range value saturates instead of wrapping. A linear velocity of 400, for example,
        /// scales to 40000, is stored as 32767 and decodes as 327.67.
        /// </summary>
        private static short ToShort(float value)
            => (short)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(value), short.MinValue, short.MaxValue);
    }
}
