namespace System
{
    /// <summary>
    /// 参数检查
    /// </summary>
    internal static class Check
    {
        /// <summary>
        /// 值为 null 时抛出 <see cref="ArgumentNullException"/>
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="parameterName">参数名</param>
        public static void NotNull(object value, string parameterName)
        {
            if (value == null) throw new ArgumentNullException(parameterName);
        }
        /// <summary>
        /// 值小于最小值时抛出 <see cref="ArgumentOutOfRangeException"/>
        /// </summary>
        /// <param name="parameterName">参数名</param>
        /// <param name="value">值</param>
        /// <param name="minimum">最小值</param>
        public static void RangeMin(string parameterName, int value, int minimum)
        {
            // The minimum itself passes: with minimum 0, 0 is accepted and -1 throws. The name
            // comes first here, unlike NotNull.
            if (value < minimum) throw new ArgumentOutOfRangeException(parameterName, value, $"不能小于{minimum}");
        }
    }
}
