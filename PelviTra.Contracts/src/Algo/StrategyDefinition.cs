using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// Source-of-truth customer strategy definition.
/// <para>
/// Contains only user intent. Server-owned fields such as internal identifiers, authorization,
/// runtime state, and reporting rollups intentionally do not exist in this contract.
/// </para>
/// </summary>
public sealed record StrategyDefinition
{
    /// <summary>
    /// Current definition schema version.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Schema version of this definition. Defaults to <see cref="CurrentSchemaVersion"/>.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Deterministic stable strategy identifier chosen by the client.
    /// </summary>
    public string StrategyId { get; init; } = string.Empty;

    /// <summary>
    /// Positive integer monotonically incremented when semantically meaningful elements are changed.
    /// </summary>
    public int DefinitionVersion { get; init; } = 1;

    /// <summary>
    /// Parent user or tenant identifier.
    /// </summary>
    public string CustomerId { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable strategy name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Optional human-readable strategy description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Evaluation timeframe.
    /// </summary>
    public Timeframe Timeframe { get; init; }

    /// <summary>
    /// Customer universe intent.
    /// </summary>
    public UniverseDefinition Universe { get; init; } = new();

    /// <summary>
    /// Root expression used for evaluation and preserved as the original editable rule structure.
    /// </summary>
    public StrategyExpression RootExpression { get; init; } = new();

    /// <summary>
    /// Expression-evaluation trigger.
    /// </summary>
    public EvaluationTrigger EvaluationTrigger { get; init; } = EvaluationTrigger.OnBarClose;

    /// <summary>
    /// Signal direction.
    /// </summary>
    public StrategySignalDirection SignalDirection { get; init; }

    /// <summary>
    /// Re-notification policy.
    /// </summary>
    public MatchNotificationPolicy NotificationPolicy { get; init; } = MatchNotificationPolicy.OnEnter;

    /// <summary>
    /// Enabled flag.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Creation timestamp in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Last updated timestamp in UTC.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; }
}

/// <summary>
/// Customer symbol universe intent.
/// </summary>
public sealed record UniverseDefinition
{
    /// <summary>Universe selection mode.</summary>
    public UniverseKind Kind { get; init; } = UniverseKind.Symbols;

    /// <summary>Market code.</summary>
    public MarketCode Market { get; init; } = MarketCode.Bist;

    /// <summary>Optional reference ID of a named universe.</summary>
    public string? ReferenceId { get; init; }

    /// <summary>Optional pinned version for a named universe.</summary>
    public string? ReferenceVersion { get; init; }

    /// <summary>
    /// Explicit symbols for <see cref="UniverseKind.Symbols"/>. Use upper-case normalized symbol
    /// IDs and preserve list ordering for deterministic serialization.
    /// </summary>
    public IReadOnlyList<string> Symbols { get; init; } = [];
}

/// <summary>
/// Editable expression tree.
/// </summary>
public sealed record StrategyExpression
{
    /// <summary>
    /// Node kind.
    /// </summary>
    public StrategyExpressionKind Kind { get; init; } = StrategyExpressionKind.Group;

    /// <summary>
    /// Logical operator for group nodes.
    /// </summary>
    public LogicalOperator? LogicalOperator { get; init; }

    /// <summary>
    /// Leaf comparison for comparison nodes.
    /// </summary>
    public StrategyComparison? Comparison { get; init; }

    /// <summary>
    /// Child nodes for group nodes.
    /// </summary>
    public IReadOnlyList<StrategyExpression> Children { get; init; } = [];

    /// <summary>
    /// Whether the result of this node is inverted.
    /// </summary>
    public bool Negate { get; init; }
}

/// <summary>
/// Typed comparison between a feature value and a right operand.
/// </summary>
public sealed record StrategyComparison
{
    /// <summary>Left value.</summary>
    public FeatureReference Left { get; init; } = new();

    /// <summary>Comparison operator.</summary>
    public ComparisonOperator Operator { get; init; }

    /// <summary>Right operand.</summary>
    public StrategyOperand Right { get; init; } = new();

    /// <summary>
    /// Optional absolute epsilon override for equality checks. When null, a default applies.
    /// </summary>
    public decimal? EqualityTolerance { get; init; }
}

/// <summary>
/// Comparison operand.
/// </summary>
public sealed record StrategyOperand
{
    /// <summary>Operand kind.</summary>
    public StrategyOperandKind Kind { get; init; }

    /// <summary>Numeric or boolean (0/1) constant.</summary>
    public decimal? Constant { get; init; }

    /// <summary>Catalog feature.</summary>
    public FeatureReference? Feature { get; init; }
}
