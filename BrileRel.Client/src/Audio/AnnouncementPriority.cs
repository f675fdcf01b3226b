/*
 * Four announcement priorities, Critical numbered 1 through Low numbered 4.
 */
namespace BrileRel.Client.Audio;

internal enum AnnouncementPriority
{
	Critical = 1,
	High,
	Normal,
	Low
}
