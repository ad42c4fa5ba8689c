/*
 * Exposes the session's active centro vinico id as a nullable int.
 */
namespace REU.Core.Services;

public interface ISessionAccessor
{
    int? CentroVinicoAtivoId { get; }
}
