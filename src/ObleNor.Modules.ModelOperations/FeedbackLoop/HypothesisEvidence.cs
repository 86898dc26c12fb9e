/*
 * Immutable value record holding one classified evidence statement, reference and hash.
 */
namespace ObleNor.Modules.ModelOperations.FeedbackLoop;

public sealed record HypothesisEvidence(
    EvidenceClassification Classification,
    string Reference,
    string Statement,
    string ContentHash);
