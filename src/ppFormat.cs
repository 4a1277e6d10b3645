/*
 * Names the format variants passed to the decrypt routines; Unknown is zero.
 */
namespace DGDecrypt
{
    public enum ppFormat
    {
        Unknown = 0,
        SB3,
        SM_Figure,
        SM_Trial,
        SM_Retail,
        AG3_MakeTrial,
        AG3_WelcomeSM,
        DG,
        DG_SFD
    }
}
