/*
 * Registers the model operations module's services with the dependency injection container through
 * one extension method, which returns the same collection so calls can be chained. Stateless SQL
 * helpers, validators and calculators are singletons, while handlers, repositories and the
 * database connection are scoped. The KRX, OpenDART and KIS services are typed HTTP clients. Three
 * registrations read the OBLENOR_POSTGRES environment variable inside factories, so the value is
 * read when the service is resolved, not when it is registered.
 */
using ObleNor.Modules.ModelOperations.Application;
using ObleNor.Modules.ModelOperations.Compliance;
using ObleNor.Modules.ModelOperations.Features.ApprovalWorkflow;
using ObleNor.Modules.ModelOperations.PortfolioReconciliation;
using ObleNor.Modules.ModelOperations.SellDecision;
using ObleNor.Modules.ModelOperations.TradeExecution;
using ObleNor.Modules.ModelOperations.Infrastructure;
using ObleNor.Modules.ModelOperations.ShadowRun;
using ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;
using ObleNor.Modules.ModelOperations.ShadowRun.Services;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObleNor.BuildingBlocks.Observability;
using ObleNor.Modules.ModelOperations.Observability;

namespace ObleNor.Modules.ModelOperations
{
    /// <summary>
    /// Service keys of the module's PostgreSQL registrations.
    /// </summary>
    public static class ModelOperationsPostgresRegistration
    {
        /// <summary>
        /// As a const, this value is compiled into every assembly that references it, so changing
        /// it means rebuilding those assemblies too.
        /// </summary>
        public const string ShadowRunRoleKey = "model-operations-shadow-run";
    }

    public static class ModelOperationsModule
    {
        /// <summary>
        /// Extends IServiceCollection, so the host calls this on its own collection at startup.
        /// </summary>
        public static IServiceCollection AddModelOperationsModule(this IServiceCollection services)
        {
            services.AddScoped<IApprovedModelContextReader, DapperApprovedModelContextReader>();
            services.AddScoped<IModelScheduleRepository, DapperModelScheduleRepository>();
            services.AddScoped<IModelOperationRequestRepository, DapperModelOperationRequestRepository>();
            services.AddScoped<IModelOperationRequestService, ModelOperationRequestService>();
            // A singleton is shared by all scopes, so this service must not depend on scoped
            // services such as the IDbConnection below.
            services.AddSingleton<IMarketCalendarService, MarketCalendarService>();
            // Market data from KRX, OpenDART and KIS, and the daily import job.
            services.AddHttpClient<IKrxDataService, KrxDataService>();
            // AddHttpClient gives each typed client an HttpClient from the shared factory.
            services.AddHttpClient<IOpenDartDataService, OpenDartDataService>();
            services.AddHttpClient<IKisDataService, KisDataService>();
            // ActivatorUtilities fills the handler's constructor from the container and passes the
            // string to the parameter that takes one. Because the registration is scoped, the
            // variable is read once per scope.
            services.AddScoped(sp => ActivatorUtilities.CreateInstance<ImportMarketDataHandler>(
                sp, Environment.GetEnvironmentVariable("OBLENOR_POSTGRES")!));
            services.AddScoped<ScheduleDailyImportsJob>();
            // Shadow runs
            services.AddSingleton<ShadowRunQueries>();
            services.AddSingleton<ReplayEngine>();
            services.AddSingleton<MetricsCalculator>();
            services.AddSingleton<MetricsSql>();
            // The approval workflow opens its own connections from the program's connection string.
            services.AddSingleton(_ => new ApprovalWorkflowSql(Environment.GetEnvironmentVariable("OBLENOR_POSTGRES")!));
            services.AddScoped<CreateApprovalProposalHandler>();
            services.AddScoped<ProposeForReviewHandler>();
            services.AddScoped<ApproveApprovalHandler>();
            services.AddScoped<ActivateModelHandler>();
            // Trades: every KIS call is refused by KisTradingHardOff.
            services.AddSingleton<ITradeSql, TradeSql>();
            services.AddHttpClient<IKisTradeExecutionService, KisTradeExecutionService>();
            services.AddScoped<SubmitTradeHandler>();
            services.AddScoped<PollTradeStatusHandler>();
            services.AddScoped<ConfirmSettlementHandler>();
            // One opened connection per scope, shared by a handler's transaction and the
            // repositories that write through it.
            services.AddScoped<IDbConnection>(sp => sp.GetRequiredService<NpgsqlDataSource>().OpenConnection());
            // Portfolio reconciliation
            services.AddScoped<CostBasisCalculator>();
            services.AddScoped<MismatchDetector>();
            services.AddScoped<IReconciliationRepository, ReconciliationSql>();
            services.AddScoped<ReconciliationEngine>();
            services.AddScoped<ReconcileTradeHandler>();
            // Compliance
            services.AddSingleton<AuditSql>();
            services.AddScoped<LogAuditEventCommandHandler>();
            services.AddScoped<ProcessGdprRequestHandler>();
            services.AddScoped<GdprRedactionJob>();
            // Sell decisions
            services.AddSingleton<ISellDecisionSql, SellDecisionSql>();
            services.AddSingleton<IPboValidator, PboValidator>();
            services.AddSingleton<IDsrValidator, DsrValidator>();
            services.AddSingleton<IOosValidator, OosValidator>();
            services.AddSingleton<ISellPriorityRanker, SellPriorityRanker>();
            // Consumers resolve the interface, not the concrete GenerateSellDecisionHandler.
            services.AddScoped<IGenerateSellDecisionHandler>(sp => ActivatorUtilities.CreateInstance<GenerateSellDecisionHandler>(
                sp, Environment.GetEnvironmentVariable("OBLENOR_POSTGRES")!));
            services.AddSingleton<IObservabilityService, ObservabilityService>();
            return services;
        }
    }
}
