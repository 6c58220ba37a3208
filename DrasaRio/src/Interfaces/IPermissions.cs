/*
 * Declares one async permission check; checkOnly defaults to false.
 */
namespace DrasaRio.Interfaces;

public interface IPermissions
{
	Task<bool> GetCheckPermissions(bool checkOnly = false);
}
