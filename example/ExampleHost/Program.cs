// The example host: does the platform's part and no more. It loads the module, starts its initializers,
// registers its steps and service operations, signs one account in, then answers one JSON call a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorveNor.Design.ConfigurationStorage;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.Mapping;
using TorveNor.ServiceLayer;
using TorveNor.ServiceLayer.Services.ConfigurationStorage;
using TorveNor.ServiceLayer.Services.Folder;
using TorveNor.ServiceLayer.Services.Tagging;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Utilities;

namespace ExampleHost
{
    public static class Program
    {
        /// <summary>
        /// IncludeFields serializes public fields as well as properties. The relaxed encoder leaves
        /// non-ASCII and HTML characters unescaped, enums travel as their names, and designer types
        /// travel as .NET type full names in both directions.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(), new TypeNameConverter<DecisionsType>(), new TypeNameConverter<DecisionsNativeType>() }
        };

        /// <summary>Registered steps: a step class, or a method with the class it is declared on.</summary>
        private static readonly Dictionary<string, MemberInfo> Registry = new Dictionary<string, MemberInfo>();

        /// <summary>What earlier calls took and gave, by input or output name; an input {"from": name} reads it.</summary>
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>
        /// Set once in Main before the loop starts. Answer passes it to every parameter typed as an
        /// AbstractUserContext, and Folders passes it to the folder and storage services.
        /// </summary>
        private static AbstractUserContext _user;

        public static void Main()
        {
            Assembly module = Assembly.Load("TorveNor");
            // Interfaces count as abstract, so only concrete classes are created, each through its
            // parameterless constructor. All initializers run before any step is registered or any
            // call is answered.
            foreach (Type type in module.GetTypes().Where(t => typeof(IInitializable).IsAssignableFrom(t) && !t.IsAbstract))
                ((IInitializable)Activator.CreateInstance(type)).Initialize();

            // Only exported types are scanned, so a non-public class is never registered, whatever
            // attributes it carries.
            foreach (Type type in module.GetExportedTypes())
            {
                // A type may carry more than one of these attributes and is registered under each.
                // For example, a category path of {"Data", "Text"} is printed as "Data/Text".
                if (type.GetCustomAttribute<AutoRegisterStepAttribute>() is AutoRegisterStepAttribute step)
                    Register(step.Name, type, string.Join("/", step.CategoryPath));
                // DeclaredOnly leaves out inherited methods, and IsSpecialName leaves out property
                // and event accessors and operators. Each method is registered under its bare
                // name, so a method of the same name on another class replaces it.
                if (type.GetCustomAttribute<AutoRegisterMethodsOnClassAttribute>() is AutoRegisterMethodsOnClassAttribute methods)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        if (!method.IsDefined(typeof(ExcludeMethodOnAutoRegisterAttribute)) && !method.IsSpecialName)
                            Register(method.Name, method, string.Join("/", methods.CategoryPath));
                // Only instance operations are taken, under the key "ServiceName/OperationName".
                // Overloads share one key, so the last one found wins.
                if (type.GetCustomAttribute<AutoRegisterServiceAttribute>() is AutoRegisterServiceAttribute service)
                    foreach (MethodInfo operation in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        Register(service.ServiceName + "/" + operation.Name, operation, "(service)");
            }

            // The account is signed in and made current before the loop, so each call runs as this
            // one account.
            _user = new SignedInUserContext("designer");
            UserContextHolder.SetCurrent(_user);
            Console.WriteLine("Signed in as {0}. One JSON call a line: {{\"call\": name, \"properties\": {{...}}, \"inputs\": {{...}}}}", _user.GetAccount().AccountID);

            string line;
            // The loop ends when ReadLine returns null at the end of input. Blank lines are
            // skipped without any answer.
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                object answer;
                try
                {
                    answer = Answer(JsonDocument.Parse(line).RootElement);
                }
                catch (Exception e)
                {
                    // Any failure in the call becomes an {"error": message} line and the loop goes
                    // on, including bad JSON, a missing "call", an unknown name or an exception
                    // thrown by a step. Each input line therefore gets exactly one output line.
                    answer = new { error = e.Message };
                }
                Console.WriteLine(JsonSerializer.Serialize(answer, Options));
            }
        }

        private static void Register(string name, MemberInfo member, string categoryPath)
        {
            // Assigning through the indexer lets a later registration under the same name replace
            // the earlier one instead of throwing.
            Registry[name] = member;
            Console.WriteLine("registered: {0}\t{1}", name, categoryPath);
        }

        private static object Answer(JsonElement request)
        {
            // GetProperty throws if "call" is missing, and Main turns that into an error answer.
            // When "inputs" is absent, the default element has ValueKind Undefined, and Input then
            // gives null for every input.
            string name = request.GetProperty("call").GetString();
            JsonElement inputs = request.TryGetProperty("inputs", out JsonElement i) ? i : default;
            // The name is checked before the registry is searched, so "folders" always means the
            // folder view, even if something is registered under that name.
            if (name == "folders")
                return Folders();
            if (!Registry.TryGetValue(name, out MemberInfo member))
                throw new ArgumentException("No step or service operation is registered as " + name);
            if (member is MethodInfo method)
            {
                // Parameters are matched to inputs by name. For example, a method Add(int a, int
                // b) called with inputs {"a": 2, "b": 3} gets 2 and 3, and a parameter whose name
                // is not in the inputs gets null.
                object[] arguments = method.GetParameters()
                    .Select(p => typeof(AbstractUserContext).IsAssignableFrom(p.ParameterType) ? _user : Input(inputs, p.Name, p.ParameterType))
                    .ToArray();
                // A static method is called without an instance, while an instance method gets a
                // new object each call, so no state survives between calls. DoNotWrapExceptions
                // lets the method's own exception through instead of a TargetInvocationException,
                // so the error line shows its message.
                object result = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), BindingFlags.DoNotWrapExceptions, null, arguments, null);
                // The result is kept under the call name, such as "Service/Operation", so that a
                // later input can read it with {"from": "Service/Operation"}.
                Values[name] = result;
                return new { result };
            }

            // A new step object is made for each call. A registered class that does not implement
            // ISyncStep fails the cast here and gives an error answer.
            ISyncStep step = (ISyncStep)Activator.CreateInstance((Type)member);
            if (request.TryGetProperty("properties", out JsonElement properties))
                foreach (JsonProperty property in properties.EnumerateObject())
                {
                    PropertyInfo target = step.GetType().GetProperty(property.Name);
                    // Property values go through the same options, so a DecisionsType property can
                    // be given as a type's full name string.
                    target.SetValue(step, property.Value.Deserialize(target.PropertyType, Options));
                }
            ValidationIssue[] issues = (step as IValidationSource)?.GetValidationIssues() ?? new ValidationIssue[0];
            // Only fatal issues stop the run, and they are then the whole answer. When the step
            // does run, its non-fatal issues are left out of the answer.
            if (issues.Any(issue => issue.BreakLevel == BreakLevel.Fatal))
                return new { issues };

            Dictionary<string, object> data = new Dictionary<string, object>();
            foreach (DataDescription input in step.InputData)
            {
                Type type = input.Type.GetNativeType();
                // A list input is read as an array of its native type. For example, a list of
                // Int32 is deserialized as Int32[].
                data[input.Name] = Input(inputs, input.Name, input.IsList ? type.MakeArrayType() : type);
            }
            ResultData resultData = step.Run(new StepStartData(data));
            // Each output is kept under its own output name, so it can feed a later call through
            // "from".
            foreach (var output in resultData.Values)
                Values[output.Key] = output.Value;
            return new { outcome = resultData.OutcomeName, data = resultData.Values };
        }

        /// <summary>An input converted to the type asked for; text stays text for an object input.</summary>
        private static object Input(JsonElement inputs, string name, Type type)
        {
            // A missing or non-object "inputs", or an input name that is not present, gives null
            // instead of throwing.
            if (inputs.ValueKind != JsonValueKind.Object || !inputs.TryGetProperty(name, out JsonElement value))
                return null;
            // {"from": "total"} reads the value that an earlier call kept under "total", and an
            // unknown name throws KeyNotFoundException. For an input typed object, a JSON string
            // becomes a .NET string rather than the JsonElement that Deserialize would give.
            object converted = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("from", out JsonElement from) ? Values[from.GetString()]
                : type == typeof(object) && value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.Deserialize(type, Options);
            // Every converted input is also kept under its own name, overwriting any earlier value
            // of that name.
            Values[name] = converted;
            return converted;
        }

        /// <summary>The designer's folder view: each stored folder and what it holds.</summary>
        private static object Folders()
        {
            return FolderService.Instance.GetAllFolders(_user).Select(folder => new
            {
                id = folder.FolderID,
                name = folder.FolderName,
                parent = folder.EntityFolderID,
                holds = FolderService.Instance.GetAllEntities(_user, folder.FolderID).Select(entity =>
                {
                    // An entity without a registration gets a null short name and null data
                    // through the ?. operators.
                    ElementRegistration registration = ConfigurationStorageService.Instance.GetByID(_user, entity.Id);
                    byte[] data = registration?.GetData(false);
                    // Only a stored Flow that has data is deserialized and shown as a flow view.
                    // Any other data goes out as raw bytes, which System.Text.Json writes as
                    // base64.
                    bool isFlow = registration?.GetEntityShortName() == "Flow" && data != null;
                    return new
                    {
                        id = entity.Id,
                        name = entity.EntityName,
                        shortName = registration?.GetEntityShortName(),
                        tags = TaggingService.Instance.GetTags(entity.Id),
                        data = isFlow ? null : data,
                        flow = isFlow ? FlowView((Flow)ObjectGraphSerializer.Deserialize(data)) : null
                    };
                })
            });
        }

        /// <summary>
        /// Reduces a flow to its ids, names, positions, outcome names and connections, so the
        /// answer holds no live step objects.
        /// </summary>
        private static object FlowView(Flow flow)
        {
            // Casting the mappings to object makes the serializer write each mapping by its
            // runtime type, with all its properties, not just the interface's InputDataName.
            return new
            {
                flow.Id,
                flow.Name,
                flow.Input,
                Steps = flow.Steps.Select(step => new
                {
                    step.Id,
                    step.Name,
                    step.X,
                    step.Y,
                    Type = step.WrappedStep.GetType().FullName,
                    Outcomes = step.OutputMapping.Select(mapping => mapping.OutputScenarioName),
                    InputMappings = step.InputMappings.Cast<object>()
                }),
                flow.Connections
            };
        }

        /// <summary>A designer type as the full name of its .NET type.</summary>
        private class TypeNameConverter<T> : JsonConverter<T> where T : DecisionsType
        {
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Reads the JSON string as a type's full name and wraps the type found as a
                // DecisionsNativeType. This read works only for T equal to DecisionsType or
                // DecisionsNativeType, the two types the options register it for.
                return (T)(DecisionsType)new DecisionsNativeType(TypeUtilities.FindTypeByFullName(reader.GetString(), false));
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                // A designer type whose native type cannot be resolved is written as JSON null,
                // because WriteStringValue writes null for a null string.
                writer.WriteStringValue(value.GetNativeType()?.FullName);
            }
        }
    }
}
