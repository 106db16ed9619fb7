/*
 * Names the kinds of update the version checker can compare and fetch.
 */
namespace PowerTools.Enums
{
    enum UpdateTypes
    {
        Application,
        FreeSpeakII
    }
}
