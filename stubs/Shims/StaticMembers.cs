// Stand-ins for members that .NET Framework 4.8 and the Polyfill package lack (double/float.IsFinite,
// double.BitIncrement, Math.Log2/Asinh, Environment.TickCount64, DateTime.UnixEpoch, nint.Zero,
// Array.Fill, HMACSHA256.HashData, Task.IsCompletedSuccessfully, string.Replace with a
// StringComparison), as C# 14 extensions.
#if NETFRAMEWORK
using System.Diagnostics;
using System.Security.Cryptography;

namespace System;

internal static class StaticMemberShims
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static readonly long StartTicks = Environment.TickCount;

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        public static double BitIncrement(double x)
        {
            if (double.IsNaN(x) || double.IsPositiveInfinity(x)) return x;
            if (x == 0) return double.Epsilon;
            long bits = BitConverter.DoubleToInt64Bits(x);
            return BitConverter.Int64BitsToDouble(x > 0 ? bits + 1 : bits - 1);
        }
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(Math)
    {
        /// <summary>Exact for powers of two, which callers floor or ceil.</summary>
        public static double Log2(double x)
        {
            if (x > 0 && !double.IsInfinity(x))
            {
                long bits = BitConverter.DoubleToInt64Bits(x);
                if ((bits & 0xFFFFFFFFFFFFFL) == 0 && (bits >> 52) != 0) return (bits >> 52) - 1023;
            }
            return Math.Log(x) / Math.Log(2);
        }
        public static double Asinh(double x) => Math.Sign(x) * Math.Log(Math.Abs(x) + Math.Sqrt(x * x + 1));
    }

    extension(Environment)
    {
        public static long TickCount64 => StartTicks + Clock.ElapsedMilliseconds;
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0;
            for (int found; (found = text.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                result.Append(text, start, found - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
        {
            using var hmac = new HMACSHA256(key.ToArray());
            return hmac.ComputeHash(source.ToArray());
        }
    }
}
#endif
