/*
 * Checks a strategy assembly against SafetyPolicy in two ways. ValidateFile reads raw PE metadata
 * through PEReader without loading the assembly: assembly and type references are matched against
 * forbidden namespaces and types, every P/Invoke method is blocked, and an unreadable file becomes
 * a blocked ScanError. Validate works on an already loaded Assembly by reflection, checking
 * referenced assembly names and the field, return and parameter types of each type, and records
 * most findings and all errors only as warnings. Both produce a SecurityValidationResult that is
 * invalid exactly when a Blocked violation exists, and both return a pass with no violations when
 * the policy disables validation.
 */
#nullable enable
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace PelviTra.Console.Safety;

/// <summary>
/// Inspects a .NET assembly and validates it against the current SafetyPolicy.
/// </summary>
public class StrategySecurityValidator
{
    /// <summary>
    /// Read on every call, so ForbiddenNamespaces, ForbiddenTypes and EnableAssemblyValidation are
    /// taken as they stand at scan time.
    /// </summary>
    private readonly SafetyPolicy _policy;

    public StrategySecurityValidator(SafetyPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Scans the metadata of a managed assembly (DLL) at the given file path for forbidden references, types and native calls.
    /// </summary>
    public SecurityValidationResult ValidateFile(string assemblyPath)
    {
        // The report name comes from the path alone; a path like ".dll" yields an empty name,
        // which becomes "Unknown".
        var assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
        if (string.IsNullOrEmpty(assemblyName))
        {
            assemblyName = "Unknown";
        }

        // Checked before the file is opened, so with validation disabled even a missing file
        // passes.
        if (!_policy.EnableAssemblyValidation)
        {
            return SecurityValidationResult.Passed(assemblyName);
        }

        var violations = new List<SecurityViolation>();

        try
        {
            using var peStream = File.OpenRead(assemblyPath);
            using var peReader = new PEReader(peStream);

            // A native PE image without CLI metadata is blocked at once and no further scans run.
            if (!peReader.HasMetadata)
            {
                violations.Add(new SecurityViolation
                {
                    Level = ViolationLevel.Blocked,
                    Category = "NotManagedAssembly",
                    Description = "Dosya yönetilen bir .NET assembly'si değil.",
                    Location = assemblyName
                });
                return Finalize(assemblyName, violations);
            }

            var reader = peReader.GetMetadataReader();

            // 1. Scan Assembly References
            foreach (var assemblyRefHandle in reader.AssemblyReferences)
            {
                var assemblyRef = reader.GetAssemblyReference(assemblyRefHandle);
                var name = reader.GetString(assemblyRef.Name);
                // Blank reference names are skipped instead of being matched.
                if (string.IsNullOrEmpty(name)) continue;

                foreach (var forbiddenNamespace in _policy.ForbiddenNamespaces)
                {
                    // Matches the exact name or a dot-bounded prefix: entry "System.Net" catches
                    // "System.Net" and "System.Net.Http" but not "System.Networking".
                    if (name.Equals(forbiddenNamespace, StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith(forbiddenNamespace + ".", StringComparison.OrdinalIgnoreCase))
                    {
                        violations.Add(new SecurityViolation
                        {
                            Level = ViolationLevel.Blocked,
                            Category = "ForbiddenAssemblyReference",
                            Description = $"Yasak assembly referansı: {name}",
                            Location = assemblyName
                        });
                        // One violation per reference, even if several policy entries match it.
                        break;
                    }
                }
            }

            // 2. Scan Type References
            foreach (var typeRefHandle in reader.TypeReferences)
            {
                var typeRef = reader.GetTypeReference(typeRefHandle);
                var ns = reader.GetString(typeRef.Namespace);
                var name = reader.GetString(typeRef.Name);
                // A nested type reference has an empty namespace in metadata, so only its simple
                // name is compared.
                var fullName = string.IsNullOrEmpty(ns) ? name : $"{ns}.{name}";

                CheckReferencedTypeName(fullName, assemblyName, violations);
            }

            // 3. Scan Method Definitions for P/Invoke (DllImport)
            foreach (var methodHandle in reader.MethodDefinitions)
            {
                var methodDef = reader.GetMethodDefinition(methodHandle);
                // Any method carrying the PinvokeImpl flag is blocked regardless of which native
                // library or entry point it names.
                if ((methodDef.Attributes & MethodAttributes.PinvokeImpl) != 0)
                {
                    var typeDef = reader.GetTypeDefinition(methodDef.GetDeclaringType());
                    violations.Add(new SecurityViolation
                    {
                        Level = ViolationLevel.Blocked,
                        Category = "NativeCall",
                        Description = $"Yerel (DllImport) çağrı yasak: {reader.GetString(typeDef.Name)}.{reader.GetString(methodDef.Name)}",
                        Location = assemblyName
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading, such as a missing file or malformed image, is
            // recorded as Blocked, so an unscannable file is never reported valid.
            violations.Add(new SecurityViolation
            {
                Level = ViolationLevel.Blocked,
                Category = "ScanError",
                Description = $"Metadata taraması yapılamadı: {ex.Message}",
                Location = assemblyName
            });
        }

        return Finalize(assemblyName, violations);
    }

    /// <summary>
    /// Checks forbidden types before namespaces and returns on the first match, so each type
    /// reference produces at most one violation and an exact type hit is never also reported as a
    /// namespace hit.
    /// </summary>
    private void CheckReferencedTypeName(string fullName, string location, List<SecurityViolation> violations)
    {
        if (string.IsNullOrEmpty(fullName)) return;

        foreach (var forbiddenType in _policy.ForbiddenTypes)
        {
            if (fullName.Equals(forbiddenType, StringComparison.OrdinalIgnoreCase))
            {
                violations.Add(new SecurityViolation
                {
                    Level = ViolationLevel.Blocked,
                    Category = "ForbiddenType",
                    Description = $"Yasak tip kullanımı: {fullName}",
                    Location = location
                });
                return;
            }
        }

        foreach (var forbiddenNamespace in _policy.ForbiddenNamespaces)
        {
            // Uses the same exact-or-dot-prefix rule as the assembly reference scan.
            if (fullName.Equals(forbiddenNamespace, StringComparison.OrdinalIgnoreCase) ||
                fullName.StartsWith(forbiddenNamespace + ".", StringComparison.OrdinalIgnoreCase))
            {
                violations.Add(new SecurityViolation
                {
                    Level = ViolationLevel.Blocked,
                    Category = "ForbiddenNamespace",
                    Description = $"Yasak isim alanında tip kullanımı: {fullName}",
                    Location = location
                });
                return;
            }
        }
    }

    /// <summary>
    /// Warnings never affect IsValid; only a Blocked entry makes the result invalid.
    /// </summary>
    private static SecurityValidationResult Finalize(string assemblyName, List<SecurityViolation> violations)
    {
        return new SecurityValidationResult
        {
            AssemblyName = assemblyName,
            IsValid = !violations.Any(v => v.Level == ViolationLevel.Blocked),
            Violations = violations.AsReadOnly()
        };
    }

    /// <summary>
    /// Reflection-based check for assemblies already loaded in memory.
    /// </summary>
    public SecurityValidationResult Validate(Assembly assembly)
    {
        // Unlike ValidateFile, this path inspects only what reflection exposes on the loaded
        // assembly and never looks for P/Invoke methods.
        if (!_policy.EnableAssemblyValidation)
        {
            return SecurityValidationResult.Passed(assembly.GetName().Name ?? "Unknown");
        }

        var violations = new List<SecurityViolation>();
        var assemblyName = assembly.GetName().Name ?? "Unknown";

        try
        {
            ValidateReferencedAssemblies(assembly, violations);
            ValidateTypes(assembly, violations);
        }
        catch (ReflectionTypeLoadException ex)
        {
            violations.Add(new SecurityViolation
            {
                Level = ViolationLevel.Warning,
                Category = "TypeLoad",
                Description = $"Could not load all types: {ex.Message}",
                Location = assemblyName
            });
        }
        catch (Exception ex)
        {
            violations.Add(new SecurityViolation
            {
                Level = ViolationLevel.Warning,
                Category = "ValidationError",
                Description = $"Validation error: {ex.Message}",
                Location = assemblyName
            });
        }

        return new SecurityValidationResult
        {
            AssemblyName = assemblyName,
            IsValid = !violations.Any(v => v.Level == ViolationLevel.Blocked),
            Violations = violations.AsReadOnly()
        };
    }

    private void ValidateReferencedAssemblies(Assembly assembly, List<SecurityViolation> violations)
    {
        var referencedAssemblies = assembly.GetReferencedAssemblies();

        foreach (var referenced in referencedAssemblies)
        {
            foreach (var forbiddenNamespace in _policy.ForbiddenNamespaces)
            {
                // Matches by plain prefix with no dot boundary, and every matching entry adds its
                // own warning for the same reference.
                if (referenced.Name != null &&
                    referenced.Name.StartsWith(forbiddenNamespace, StringComparison.OrdinalIgnoreCase))
                {
                    violations.Add(new SecurityViolation
                    {
                        Level = ViolationLevel.Warning,
                        Category = "ForbiddenAssemblyReference",
                        Description = $"References potentially dangerous assembly: {referenced.Name}",
                        Location = assembly.GetName().Name ?? "Unknown"
                    });
                }
            }
        }
    }

    private void ValidateTypes(Assembly assembly, List<SecurityViolation> violations)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Keeps the types that did load and drops the null slots, so a partly loadable
            // assembly is still checked.
            types = ex.Types.Where(t => t != null).ToArray()!;
        }

        foreach (var type in types)
        {
            // Inspect public and non-public fields for forbidden types. A member whose type cannot
            // be resolved is recorded as a warning, and the type's other members are still checked.
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Each member is checked in its own try, so one unresolvable member type is recorded
            // and the rest are still scanned.
            foreach (var field in fields)
            {
                try
                {
                    CheckTypeReference(field.FieldType, type.FullName ?? type.Name, "field", field.Name, violations);
                }
                catch (Exception ex) { AddUnresolvedMember(type, field.Name, ex, violations); }
            }

            // Inspect methods for forbidden parameter/return types.
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // GetMethods also returns inherited public methods, so base members such as those from
            // System.Object are checked too.
            foreach (var method in methods)
            {
                try
                {
                    CheckTypeReference(method.ReturnType, type.FullName ?? type.Name, "method return", method.Name, violations);
                    foreach (var param in method.GetParameters())
                    {
                        CheckTypeReference(param.ParameterType, type.FullName ?? type.Name, "parameter", $"{method.Name}.{param.Name}", violations);
                    }
                }
                catch (Exception ex) { AddUnresolvedMember(type, method.Name, ex, violations); }
            }
        }
    }

    private static void AddUnresolvedMember(Type type, string memberName, Exception ex, List<SecurityViolation> violations)
    {
        violations.Add(new SecurityViolation
        {
            Level = ViolationLevel.Warning,
            Category = "TypeLoad",
            Description = $"Could not resolve member types: {ex.Message}",
            Location = $"{type.FullName ?? type.Name}.{memberName}"
        });
    }

    /// <summary>
    /// Generic and open types may have a null FullName and are then skipped; only the outer name of
    /// a constructed generic is compared.
    /// </summary>
    private void CheckTypeReference(Type referencedType, string declaringTypeName, string memberKind, string memberName, List<SecurityViolation> violations)
    {
        var fullName = referencedType.FullName;
        if (fullName == null) return;

        // Check against explicitly forbidden types
        foreach (var forbiddenType in _policy.ForbiddenTypes)
        {
            // Every matching entry adds its own Blocked violation, and a name can also gain
            // namespace warnings below, so one member may produce several entries.
            if (fullName.Equals(forbiddenType, StringComparison.OrdinalIgnoreCase))
            {
                violations.Add(new SecurityViolation
                {
                    Level = ViolationLevel.Blocked,
                    Category = "ForbiddenType",
                    Description = $"Uses forbidden type: {forbiddenType}",
                    Location = $"{declaringTypeName}.{memberName} ({memberKind})"
                });
            }
        }

        // Check against forbidden namespaces
        foreach (var forbiddenNamespace in _policy.ForbiddenNamespaces)
        {
            // Plain prefix match with no dot boundary, reported only as a warning.
            if (fullName.StartsWith(forbiddenNamespace, StringComparison.OrdinalIgnoreCase))
            {
                violations.Add(new SecurityViolation
                {
                    Level = ViolationLevel.Warning,
                    Category = "ForbiddenNamespace",
                    Description = $"References type in restricted namespace: {fullName}",
                    Location = $"{declaringTypeName}.{memberName} ({memberKind})"
                });
            }
        }
    }
}

public class SecurityValidationResult
{
    public bool IsValid { get; init; }
    /// <summary>
    /// Recomputed from Violations on every access.
    /// </summary>
    public bool HasWarnings => Violations.Any(v => v.Level == ViolationLevel.Warning);
    public bool HasBlocked => Violations.Any(v => v.Level == ViolationLevel.Blocked);
    public string AssemblyName { get; init; } = string.Empty;
    public IReadOnlyList<SecurityViolation> Violations { get; init; } = Array.Empty<SecurityViolation>();

    /// <summary>
    /// Used when validation is disabled; the empty list makes PrintReport show the pass line.
    /// </summary>
    public static SecurityValidationResult Passed(string assemblyName)
    {
        return new SecurityValidationResult
        {
            AssemblyName = assemblyName,
            IsValid = true,
            Violations = Array.Empty<SecurityViolation>()
        };
    }

    public void PrintReport()
    {
        // The green pass line appears only when valid and free of warnings; a valid result with
        // warnings lists them instead, and no summary line is printed.
        if (IsValid && !HasWarnings)
        {
            System.Console.ForegroundColor = ConsoleColor.Green;
            System.Console.WriteLine($"  ✅ {AssemblyName}: Security validation passed");
            System.Console.ResetColor();
            return;
        }

        foreach (var v in Violations)
        {
            System.Console.ForegroundColor = v.Level == ViolationLevel.Blocked ? ConsoleColor.Red : ConsoleColor.Yellow;
            var prefix = v.Level == ViolationLevel.Blocked ? "🚫" : "⚠️";
            System.Console.WriteLine($"  {prefix} [{v.Category}] {v.Description}");
            System.Console.WriteLine($"       Location: {v.Location}");
            System.Console.ResetColor();
        }
    }
}

public class SecurityViolation
{
    public ViolationLevel Level { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
}
