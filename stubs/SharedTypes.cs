// Stand-in for the host SDK (CALVETIX.Shared.Types): the data types and byte orders of a channel.
using System;
using System.Globalization;

namespace CALVETIX.Shared.Types
{
    public enum DataType
    {
        DATATYPE_NONE,
        DATATYPE_SENSOR_INT8,
        DATATYPE_SENSOR_UINT8,
        DATATYPE_SENSOR_INT16,
        DATATYPE_SENSOR_UINT16,
        DATATYPE_SENSOR_INT32,
        DATATYPE_SENSOR_UINT32,
        DATATYPE_SENSOR_INT64,
        DATATYPE_SENSOR_UINT64,
        DATATYPE_SENSOR_FLOAT32,
        DATATYPE_SENSOR_FLOAT64
    }

    /// <summary>The three byte orders, under each spelling the plug-in uses.</summary>
    public enum ByteOrder
    {
        BYTEORDER_INTEL = 0,
        Intel = 0,
        ByteOrderIntel = 0,
        BYTEORDER_BIGENDIAN = 1,
        Motorola = 1,
        ByteOrderMotorola = 1,
        BYTEORDER_BIGWORD = 2,
        MotorolaNokia = 2,
        ByteOrderCockpit = 2
    }

    public static class DataTypeExtension
    {
        public static bool IsFloat(this DataType dataType)
        {
            return dataType == DataType.DATATYPE_SENSOR_FLOAT32 || dataType == DataType.DATATYPE_SENSOR_FLOAT64;
        }

        /// <summary>Size of the type in bytes.</summary>
        public static int GetDataSize(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.DATATYPE_SENSOR_INT8:
                case DataType.DATATYPE_SENSOR_UINT8:
                    return 1;
                case DataType.DATATYPE_SENSOR_INT16:
                case DataType.DATATYPE_SENSOR_UINT16:
                    return 2;
                case DataType.DATATYPE_SENSOR_INT32:
                case DataType.DATATYPE_SENSOR_UINT32:
                case DataType.DATATYPE_SENSOR_FLOAT32:
                    return 4;
                case DataType.DATATYPE_SENSOR_INT64:
                case DataType.DATATYPE_SENSOR_UINT64:
                case DataType.DATATYPE_SENSOR_FLOAT64:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>Largest value of the type.</summary>
        public static double BinaryMax(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.DATATYPE_SENSOR_FLOAT32:
                    return float.MaxValue;
                case DataType.DATATYPE_SENSOR_FLOAT64:
                    return double.MaxValue;
                case DataType.DATATYPE_NONE:
                    return 0;
                default:
                    return Math.Pow(2, 8 * dataType.GetDataSize() - (IsSignedInteger(dataType) ? 1 : 0)) - 1;
            }
        }

        /// <summary>The channel's "no value" marker as text, as a value of its type.</summary>
        public static string GetNoValueString(DataType dataType, double noValueValue)
        {
            if (dataType.IsFloat() || dataType == DataType.DATATYPE_NONE)
            {
                return noValueValue.ToString("R", CultureInfo.InvariantCulture);
            }
            double max = dataType.BinaryMax();
            double min = IsSignedInteger(dataType) ? -max - 1 : 0;
            return Math.Round(Math.Clamp(noValueValue, min, max)).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The "no value" marker read back from its text.</summary>
        public static double GetNoValueValueFromString(string text, DataType dataType)
        {
            double value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return dataType.IsFloat() ? value : Math.Round(value);
        }

        private static bool IsSignedInteger(DataType dataType)
        {
            return dataType == DataType.DATATYPE_SENSOR_INT8 || dataType == DataType.DATATYPE_SENSOR_INT16 ||
                   dataType == DataType.DATATYPE_SENSOR_INT32 || dataType == DataType.DATATYPE_SENSOR_INT64;
        }
    }
}
