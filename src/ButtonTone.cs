/// <summary>
/// Seven button tones: a neutral one and one per action group.
/// </summary>
enum ButtonTone { Neutral, File, Edit, Record, Play, Stop, Help }
