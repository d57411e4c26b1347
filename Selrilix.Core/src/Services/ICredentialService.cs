/*
 * Name-keyed credential store: get one or all, save, and delete by name.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface ICredentialService
{
    Credential? Get(string name);
    IReadOnlyList<Credential> GetAll();
    void Save(Credential credential);
    void Delete(string name);
}
