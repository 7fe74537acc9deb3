/*
 * Names three ways to voice a chord: close, open or bass.
 */
namespace AlsaFen.Core.Model;

public enum ChordVoicingStyle { Close, Open, Bass }
