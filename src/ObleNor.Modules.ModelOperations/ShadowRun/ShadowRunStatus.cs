/*
 * Six shadow-run statuses; Pending is the default and Queued has underlying value five.
 */
namespace ObleNor.Modules.ModelOperations.ShadowRun;
public enum ShadowRunStatus { Pending, DataBackfill, Replay, EvaluationComplete, Failed, Queued }
