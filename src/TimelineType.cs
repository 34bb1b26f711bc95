/// <summary>
/// PlayableDirectorManager に登録するタイムラインの種類。
/// </summary>
public enum TimelineType
{
    // オープニング
    Opening,
    /// <summary>
    /// No member sets a value, so each takes its position: Opening is 0, OpeningLevel1 to
    /// OpeningLevel6 are 1 to 6, and OPENING_FIRST_START is 13. Inserting a member renumbers every
    /// member after it.
    /// </summary>
    OpeningLevel1,
    OpeningLevel2,
    OpeningLevel3,
    OpeningLevel4,
    OpeningLevel5,
    OpeningLevel6,

    // エンディング
    EndingTimeUp,
    EndingPeeGaugeMaxed,
    EndingTooManyOrderCancels,
    EndingHypnosisLevel6Toilet,
    EndingTooManyToiletBreaks,
    HypnosisReleasedTimeUp,

    // スキップ時に画面フェードを消すオープニング
    OPENING_FIRST_START,
    OPENING_FIRST_RETURN,
    OPENING_FIRST_ORDER_MENU,
    OPENING_REPEAT_START,
    OPENING_REPEAT_RETURN,
    OPENING_REPEAT_ORDER_MENU,
}
