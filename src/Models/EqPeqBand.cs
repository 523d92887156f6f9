namespace MineLix.Models
{
    /// <summary>
    /// テスト用・下流集約用のシンプルな PEQ バンド表現。<br/>
    /// 既存の表示/編集型 <see cref="PeqBandRow"/> とは分離し、必要時に
    /// <see cref="ToBandRow"/> でブリッジする。
    /// </summary>
    public sealed record EqPeqBand(double FrequencyHz, double GainDb, double Q, string FilterKind = "PEQ")
    {
        /// <summary>
        /// These explicit properties replace the generated ones and start from the constructor
        /// parameters, so positional construction and with-expressions still work.
        /// </summary>
        public double FrequencyHz { get; init; } = FrequencyHz;
        public double GainDb { get; init; } = GainDb;
        public double Q { get; init; } = Q;
        /// <summary>"PEQ" 系を想定。"LSPK" 等の手動入力のラベルが紛れ込むと WB 出力に悪影響。</summary>
        public string FilterKind { get; init; } = FilterKind;

        /// <summary>既存 UI 型へのブリッジ（WB PEQ テキスト編集経路との境界用）。</summary>
        public PeqBandRow ToBandRow(int bandIndex, string? note = null) => new()
        {
            Band = bandIndex,
            Type = FilterKind,
            Frequency = FrequencyHz,
            Gain = GainDb,
            Q = Q,
            Note = note ?? "Auto EQ"
        };
    }
}
