/*
 * Keeps notes grouped by customer id. Append and Update take a whole entry, Delete takes only the
 * entry id, and DeleteAll works on the customer id alone.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Application.Operations;

public interface ICockpitNoteStore
{
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);
    void Append(string customerId, CockpitNoteEntry entry);
    void Update(string customerId, CockpitNoteEntry entry);
    void Delete(string customerId, string entryId);
    void DeleteAll(string customerId);
}
