namespace EltaVex.Processing
{
    /// <summary>
    /// ファイル処理の優先度を表す列挙型
    /// </summary>
    public enum FileProcessingPriority
    {
        /// <summary>
        /// 低優先度
        /// </summary>
        Low = 0,

        /// <summary>
        /// 通常優先度
        /// </summary>
        Normal = 1,

        /// <summary>
        /// 高優先度
        /// </summary>
        High = 2,

        /// <summary>
        /// 緊急優先度
        /// </summary>
        Critical = 3
    }
}
