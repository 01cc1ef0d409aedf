/*
 * The integer key the entity classes expose, so code can treat them alike.
 */
namespace ObsaNo.DTO.Interfaces;

public interface IIdentifier
{
	int Id { get; }
}
