/*
 * Holds one scan hit reported by the server, immutable after construction. TryParse reads the
 * '|'-separated fields that follow a RES message. ToString writes the numeric fields back in the
 * same order but leaves out the type.
 */
using System;
using System.Globalization;

namespace Circles
{
    public class ScanResult
    {
        public ScanResult(int id, BodyType type, float distance, float angle, float targetSpeed, float targetDirection)
        {
            this.m_Id = id;
            this.m_Speed = targetSpeed;
            this.m_Direction = targetDirection;
            this.m_Type = type;
            this.m_Distance = distance;
            this.m_Angle = angle;
        }

        public float Angle
        {
            get 
            { 
                return this.m_Angle; 
            }
        }

        public float Distance
        {
            get
            {
                return this.m_Distance;
            }
        }

        public float Direction
        {
            get
            {
                return this.m_Direction;
            }
        }

        public float Speed
        {
            get
            {
                return this.m_Speed;
            }
        }

        public int ID
        {
            get
            {
                return this.m_Id;
            }
        }

        public BodyType Type
        {
            get
            {
                return this.m_Type;
            }
        }

        private float m_Angle;
        private float m_Distance;
        private float m_Direction;
        private float m_Speed;
        private int m_Id;
        private BodyType m_Type;

        /// <summary>
        /// Expects id|distance|angle|direction|speed|type. Extra fields are ignored, and any field
        /// that fails to parse returns false with result null. For 3|120.5|-10|90|2|1 it yields ID
        /// 3, distance 120.5, angle -10, direction 90, speed 2 and type Robot. Floats are read with
        /// the invariant culture, so the decimal separator is '.'.
        /// </summary>
        public static bool TryParse(string value, out ScanResult result)
        {
            result = null;
            string[] args = value.Split("|".ToCharArray());
            if (args.Length < 6)
                return false;
            int id;
            if (!int.TryParse(args[0], out id))
                return false;
            
            byte type;
            
            float distance;
            if (!float.TryParse(args[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out distance))
                return false;
            float angle;
            if (!float.TryParse(args[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out angle))
                return false;

			float targetDirection, targetSpeed;
            if (!float.TryParse(args[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out targetDirection))
                return false;
            if (!float.TryParse(args[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out targetSpeed))
                return false;
            if (!byte.TryParse(args[5], out type))
                 return false;
                 
            // The constructor takes speed before direction, so the parsed values are swapped into
            // that order here.
            result = new ScanResult(id, (BodyType)type, distance, angle, targetSpeed, targetDirection);
            return true;
        }

        public override string ToString()
        {
            // Distance and Angle are formatted with the current culture, unlike the invariant
            // parsing in TryParse.
            return this.ID.ToString() + "|" + this.Distance.ToString() + "|" + this.Angle.ToString() + "|" + this.Direction + "|" + this.Speed;
        }
    }

    /// <summary>
    /// Any byte casts to this type, so a type code above 2 yields an unnamed value.
    /// </summary>
    public enum BodyType : byte
    {
        Wall,
        Robot,
        Bullet
    }
}
