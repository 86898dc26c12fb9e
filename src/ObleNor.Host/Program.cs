/*
 * Composition root for the host. It reads the PostgreSQL connection string and JWT key from
 * environment variables and stops at startup if either is absent. It then registers data access,
 * the outbox and inbox, the sell-policy chain, portfolio and security-master services, JWT
 * authentication, FastEndpoints and Hangfire on the same database. Finally it builds the pipeline
 * of authentication, authorization and endpoints, registers the recurring jobs, and runs.
 */
using System.Security.Claims;
using System.Text;
using FastEndpoints;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using ObleNor.BuildingBlocks.Data;
using ObleNor.BuildingBlocks.Reliability;
using ObleNor.BuildingBlocks.Time;
using ObleNor.Host.Consumers;
using ObleNor.Host.Features.Portfolio;
using ObleNor.Host.Features.SecurityMaster;
using ObleNor.Host.Features.ShadowRun;
using ObleNor.Host.Jobs;
using ObleNor.Modules.ModelOperations;
using ObleNor.Modules.ModelOperations.Scheduling;
using ObleNor.Modules.ModelOperations.ShadowRun.Features.ImportMarketData;
using ObleNor.Modules.SignalEngine.Application;
using ObleNor.Modules.SignalEngine.Domain;
using ObleNor.Modules.SignalEngine.Domain.Policies;
using ObleNor.Modules.SignalEngine.Infrastructure;

var builder = WebApplication.CreateBuilder(args);

// Throwing here stops startup before any service is registered, so a missing database setting
// surfaces at once rather than on first use.
var connectionString = Environment.GetEnvironmentVariable("OBLENOR_POSTGRES")
    ?? throw new InvalidOperationException("OBLENOR_POSTGRES is not set");
var jwtKey = Environment.GetEnvironmentVariable("OBLENOR_JWT_KEY")
    ?? throw new InvalidOperationException("OBLENOR_JWT_KEY is not set");

var services = builder.Services;
// A single data source is created from the connection string and shared by every service that
// takes NpgsqlDataSource.
services.AddSingleton(NpgsqlDataSource.Create(connectionString));
services.AddSingleton<IDbConnectionFactory, NpgsqlConnectionFactory>();
// A second instance of the same factory type is registered under ShadowRunRoleKey, and only keyed
// resolution returns it.
services.AddKeyedSingleton<IDbConnectionFactory, NpgsqlConnectionFactory>(ModelOperationsPostgresRegistration.ShadowRunRoleKey);
services.AddSingleton<IClock, SystemClock>();
services.AddSingleton<IOutboxWriter, DapperOutboxWriter>();
services.AddMemoryCache();
services.AddModelOperationsModule();
services.AddSingleton<DapperOutboxMessageReader>();
// This is fully qualified because Features.SecurityMaster declares its own IInboxStore. This one
// is the Reliability store that OutboxRelayJob uses.
services.AddSingleton<ObleNor.BuildingBlocks.Reliability.IInboxStore, DapperInboxStore>();
// OutboxRelayJob receives every IOutboxEventConsumer registration, so adding one here makes the
// relay deliver to it too.
services.AddSingleton<IOutboxEventConsumer, AuditTrailConsumer>();

// Signal engine: the six sell policies, evaluated by the chain in priority order.
services.AddSingleton<ISellPolicy, HardImpairmentPolicy>();
// An IEnumerable<ISellPolicy> injection lists these in the order they are registered.
services.AddSingleton<ISellPolicy, PortfolioSurvivalPolicy>();
services.AddSingleton<ISellPolicy, GapFloorBreachPolicy>();
services.AddSingleton<ISellPolicy, TwoCloseFloorBreachPolicy>();
services.AddSingleton<ISellPolicy, ConcentrationLiquidityPolicy>();
services.AddSingleton<ISellPolicy, OpportunityCostPolicy>();
services.AddSingleton<SellPolicyChain>();
services.AddSingleton<ISellDecisionContextReader, DapperSellDecisionContextReader>();
services.AddSingleton<ISellDecisionService, SellDecisionService>();

// Endpoints read the raw "email" and "role" claims, and the caller's id as NameIdentifier.
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    // With inbound mapping off, the token's sub, email and role claims keep those names instead of
    // being renamed to ClaimTypes URIs.
    o.MapInboundClaims = false;
    // Issuer and audience are not validated. The signature is checked against a symmetric key made
    // from the UTF-8 bytes of OBLENOR_JWT_KEY.
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
        NameClaimType = "email",
        RoleClaimType = "role",
    };
    o.Events = new JwtBearerEvents
    {
        OnTokenValidated = context =>
        {
            // Copies sub into a NameIdentifier claim. A token without sub gets no NameIdentifier.
            var identity = (ClaimsIdentity)context.Principal!.Identity!;
            if (identity.FindFirst("sub") is { } subject)
                identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, subject.Value));
            return Task.CompletedTask;
        },
    };
});
services.AddAuthorization();

// Shadow runs
services.AddScoped<InitiateShadowRunHandler>();

// Portfolio risk: alerts, dashboard, stress tests and the risk calculation.
services.AddScoped<IAlertService, AlertService>();
services.AddScoped<IAlertEscalationJob, AlertEscalationJobHandler>();
services.AddScoped<IDashboardService, DashboardService>();
services.AddScoped<IStressTestService, StressTestService>();
services.AddScoped<IStressTestJob, StressTestJobHandler>();
services.AddScoped<IRiskCalculationJob, RiskCalculationJobHandler>();
services.AddSecurityMasterJobs();
// The shadow-run validator is a plain FluentValidation AbstractValidator.
services.AddFastEndpoints(o => o.IncludeAbstractValidators = true);

services.AddHangfire(c => c.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(connectionString)));
// The server only takes jobs from these queues; for example, OutboxRelayJob runs on q-control and
// ShadowRunJob on q-research. A job attributed to any other queue name would never be picked up.
services.AddHangfireServer(o => o.Queues =
    ["default", "q-control", "q-evaluation", "q-customer-sla", "q-research", "q-backfill", "q-market-data"]);

var app = builder.Build();
// Authentication comes before authorization, and both come before UseFastEndpoints, so the Roles
// checks see the validated user.
app.UseAuthentication();
app.UseAuthorization();
app.UseFastEndpoints();

var settings = app.Configuration.GetSection("ModelOperations");
// A missing DispatcherEnabled reads as false, and a missing DispatcherCron is passed as an empty
// string.
app.Services.RegisterModelOperationsSchedules(
    settings.GetValue<bool>("DispatcherEnabled"),
    settings["DispatcherCron"] ?? "");
var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
// AddOrUpdate matches jobs by id, so each startup updates the existing schedule instead of adding
// another. Hangfire supplies its own cancellation token in place of CancellationToken.None when
// the job runs.
recurringJobs.AddOrUpdate<OutboxRelayJob>("outbox-relay", job => job.ExecuteAsync(CancellationToken.None), Cron.Minutely());
// Cron.Daily(7) fires once a day at hour 7 in the scheduler's time zone.
recurringJobs.AddOrUpdate<ScheduleDailyImportsJob>("daily-market-data-imports", job => job.ExecuteAsync(CancellationToken.None), Cron.Daily(7));
recurringJobs.AddOrUpdate<IAlertEscalationJob>("alert-escalation", job => job.ExecuteAsync(CancellationToken.None), Cron.Minutely());
// This cron expression fires every two minutes.
recurringJobs.AddOrUpdate<ISecurityMasterSyncJob>("security-master-sync", job => job.ExecuteAsync(CancellationToken.None), "*/2 * * * *");
recurringJobs.AddOrUpdate<SecurityMasterEventDispatcher>("security-master-events", job => job.ExecuteAsync(CancellationToken.None), Cron.Minutely());
recurringJobs.AddOrUpdate<TradeStatusPollingJob>("trade-status-polling", job => job.ExecuteAsync(CancellationToken.None), Cron.Minutely());
app.Run();

public partial class Program;
