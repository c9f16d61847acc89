/*
 * An internal enumeration with two members, Emblem and Wordmark.
 */
namespace LogiOn.UI;

internal enum RalraVelMark
{
    Emblem,
    Wordmark,
}
