/*
 * Data access for sell decisions and their evidence rows, each call running on a connection the
 * caller supplies. Listings page with limit and offset, while lookups and status updates by
 * decision ID also take the correlation ID.
 */
using System.Data;

namespace ObleNor.Modules.ModelOperations.SellDecision;

public interface ISellDecisionSql
{
    Task InsertDecisionAsync(SellDecisionEntity decision, IDbConnection conn);
    Task InsertEvidenceAsync(SellDecisionEvidenceEntity evidence, IDbConnection conn);
    Task<SellDecisionEntity?> GetDecisionByIdAsync(Guid id, Guid correlationId, IDbConnection conn);
    Task<List<SellDecisionEntity>> GetDecisionsByStatusAsync(string status, int limit, int offset, IDbConnection conn);
    Task<List<SellDecisionEntity>> GetDecisionsByModelIdAsync(Guid modelId, int limit, int offset, IDbConnection conn);
    Task UpdateDecisionStatusAsync(Guid id, string status, Guid correlationId, IDbConnection conn);
    Task<List<SellDecisionEvidenceEntity>> GetEvidenceByDecisionIdAsync(Guid decisionId, IDbConnection conn);
}
