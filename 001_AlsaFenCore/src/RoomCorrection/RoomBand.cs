/*
 * Value record holding one band's channel, on flag, Hz, gain and Q.
 */
namespace AlsaFen.Core.RoomCorrection;

public sealed record RoomBand(int Channel,bool On,double Hz,double Gain,double Q);
