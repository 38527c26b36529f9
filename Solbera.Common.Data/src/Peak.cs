using System;

namespace Solbera.Common.Data
{
    /// <summary>
    /// 峰值
    /// </summary>
    public class Peak : IComparable<Peak>
    {
        /// <summary>
        /// 索引
        /// </summary>
        public double Index { get; set; }
        /// <summary>
        /// 元角度值
        /// </summary>
        public double Argument { get; set; }
        /// <summary>
        /// 具体值
        /// </summary>
        public double Values { get; set; }
        /// <summary>
        /// 左侧索引
        /// </summary>
        public double LeftIndex { get; set; }
        /// <summary>
        /// 右侧索引
        /// </summary>
        public double RightIndex { get; set; }
        /// <summary>
        /// 左侧角度
        /// </summary>
        public double LeftArgument { get; set; }
        /// <summary>
        /// 右侧角度
        /// </summary>
        public double RightArgument { get; set; }
        /// <summary>
        /// 半高全宽
        /// </summary>
        public double HalfPeakWidth { get; set; }

        /// <summary>
        /// 比较函数
        /// </summary>
        public int CompareTo(object obj)
        {
            return obj is Peak other ? this.Values.CompareTo(other.Values) : this.Values.CompareTo(obj);
        }

        /// <summary>
        /// This is the generic IComparable&lt;Peak&gt; member, so List&lt;Peak&gt;.Sort() with no
        /// arguments sorts by Values.
        /// </summary>
        public int CompareTo(Peak other)
        {
            // Orders peaks by Values in ascending order, using double.CompareTo, which places NaN
            // below every number. A null other throws NullReferenceException.
            return this.Values.CompareTo(other.Values);
        }

        /// <summary>
        /// 比较角度大小
        /// </summary>
        /// <param name="x">元素一</param>
        /// <param name="y">元素二</param>
        /// <returns></returns>
        public static int ComparisonByArgument(Peak x, Peak y)
        {
            // Matches the Comparison<Peak> delegate, so it can be passed to List<Peak>.Sort to
            // order peaks by Argument instead of Values. Equal Arguments return 0. A null x or y
            // throws.
            if (x.Argument < y.Argument)
                return -1;
            else if (x.Argument == y.Argument)
                return 0;
            else
                return 1;
        }
    }
}
