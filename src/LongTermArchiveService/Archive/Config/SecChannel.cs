/*
 * An empty class that declares no members, state or behavior.
 */
namespace LongTermArchiveService.Archive.Config;

public class SecChannel
{
}
