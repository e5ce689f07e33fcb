using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evdefen.Commands.FamilyParameters
{
    internal sealed class FamilyParameterInspectorHandler : IExternalEventHandler
    {
        public FamilyParameterRequest Request;
        public event Action<FamilyParameterResponse> Completed;
        public void Execute(UIApplication app)
        {
            var req = Request; Request = null;
            FamilyParameterResponse response;
            try { response = Run(app, req); }
            catch (Exception ex) { response = new FamilyParameterResponse { Message = "Ошибка: " + ex.Message }; }
            Completed?.Invoke(response);
        }
        public string GetName() { return EvdefenProduct.Name + ": параметры семейства"; }

        static FamilyParameterResponse Run(UIApplication app, FamilyParameterRequest request)
        {
            var activeUiDocument = app.ActiveUIDocument;
            var doc = activeUiDocument?.Document;
            if (doc == null || !doc.IsFamilyDocument)
                throw new InvalidOperationException("Откройте документ семейства.");
            if (request.Action == FamilyParameterAction.SelectElements ||
                request.Action == FamilyParameterAction.Delete ||
                request.Action == FamilyParameterAction.Import)
            {
                // Requests can sit in the Revit idling queue while
                // the user switches documents. Reject them unless the request
                // was created for the exact document that is active now.
                if (!string.Equals(request.DocumentKey, DocumentKey(doc), StringComparison.OrdinalIgnoreCase))
                    return new FamilyParameterResponse
                    {
                        Refresh = true,
                        Message = "Активно другое семейство («" + doc.Title +
                                  "») — список обновлён, ничего не изменено. Повторите действие."
                    };
            }
            if (request.Action == FamilyParameterAction.SelectElements)
            {
                var ids = request.Ids.Select(x => new ElementId(x)).Where(x => doc.GetElement(x) != null).ToList();
                activeUiDocument.Selection.SetElementIds(ids);
                return new FamilyParameterResponse { Message = "Выделено элементов: " + ids.Count + "." };
            }
            if (request.Action == FamilyParameterAction.ReadSources) return ReadSources(app, doc);
            var fm = doc.FamilyManager;
            if (request.Action == FamilyParameterAction.Import)
                return Import(app, doc, fm, request);
            if (request.Action == FamilyParameterAction.Delete)
            {
                int deleted = 0;
                var failed = new List<string>();
                using (var tx = new Transaction(doc, EvdefenProduct.Name + ": удалить параметры семейства"))
                {
                    tx.Start();
                    foreach (var id in request.Ids)
                    {
                        var p = fm.Parameters.Cast<FamilyParameter>().FirstOrDefault(x => x.Id.IntegerValue == id);
                        if (p == null) continue;
                        try { fm.RemoveParameter(p); deleted++; }
                        catch (Exception ex) { failed.Add(p.Definition.Name + ": " + ex.Message); }
                    }
                    tx.Commit();
                }
                return new FamilyParameterResponse
                {
                    Refresh = true,
                    Message = "Удалено параметров: " + deleted +
                        (failed.Count == 0 ? "." : ". Не удалено: " + failed.Count + ". " +
                            string.Join("; ", failed.Take(3)))
                };
            }
            return Read(doc, fm);
        }

        static FamilyParameterResponse ReadSources(UIApplication app, Document target)
        {
            var result = new FamilyParameterResponse { ShowImport = true };
            foreach (Document open in app.Application.Documents.Cast<Document>().Where(x => x.IsValidObject && !x.IsLinked))
            {
                if (SameDocument(open, target)) continue;
                var source = new SourceDocumentRow { Key = DocumentKey(open), Title = open.Title, Kind = open.IsFamilyDocument ? "Семейство" : "Проект" };
                if (open.IsFamilyDocument)
                    foreach (FamilyParameter p in open.FamilyManager.Parameters)
                        source.Parameters.Add(Source(p));
                else
                {
                    var it = open.ParameterBindings.ForwardIterator();
                    it.Reset();
                    while (it.MoveNext())
                    {
                        var binding = it.Key;
                        var row = it.Current as ElementBinding;
                        bool shared = false;
                        Guid guid = Guid.Empty;
                        if (binding is ExternalDefinition external) { shared = true; guid = external.GUID; }
                        var internalDefinition = binding as InternalDefinition;
                        var shParamElement = internalDefinition == null ? null : open.GetElement(internalDefinition.Id) as SharedParameterElement;
                        if (shParamElement != null) { shared = true; guid = shParamElement.GuidValue; }
                        source.Parameters.Add(new SourceParameterRow
                        {
                            Name = binding.Name, Shared = shared, Guid = guid == Guid.Empty ? "" : guid.ToString("D"),
                            GroupKey = RevitCompat.GroupKey(binding), DataTypeKey = RevitCompat.DataTypeKey(binding),
                            Instance = row is InstanceBinding
                        });
                    }
                }
                source.Parameters = source.Parameters
                    .GroupBy(x => x.Guid + "|" + x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(x => x.First())
                    .OrderBy(x => x.Name).ToList();
                if (source.Parameters.Count > 0) result.Sources.Add(source);
            }
            result.Sources = result.Sources.OrderBy(x => x.Title).ToList();
            result.Message = result.Sources.Count == 0 ? "Другие открытые документы с параметрами не найдены." : "Выберите документ и параметры для импорта.";
            return result;
        }

        static FamilyParameterResponse Import(UIApplication app, Document target, FamilyManager manager, FamilyParameterRequest request)
        {
            var sourceDocument = app.Application.Documents.Cast<Document>()
                                   .FirstOrDefault(x => x.IsValidObject &&
                                        string.Equals(DocumentKey(x), request.SourceKey, StringComparison.OrdinalIgnoreCase));
            if (sourceDocument == null)
                throw new InvalidOperationException("Исходный документ закрыт.");
            int added = 0;
            var failed = new List<string>();
            var map = new Dictionary<string, FamilyParameter>(StringComparer.CurrentCultureIgnoreCase);
            var definitions = new Dictionary<string, ExternalDefinition>(StringComparer.OrdinalIgnoreCase);
            string originalPath = app.Application.SharedParametersFilename;
            string temporaryPath = null;
            try
            {
                var shared = request.SourceParameters.Where(x => x.Shared && !request.ConvertToFamily && Guid.TryParse(x.Guid, out _)).ToList();
                if (shared.Count > 0)
                {
                    temporaryPath = Path.Combine(Path.GetTempPath(), "Evdefen-family-parameters-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(temporaryPath,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n", Encoding.Unicode);
                    app.Application.SharedParametersFilename = temporaryPath;
                    var file = app.Application.OpenSharedParameterFile() ??
                               throw new InvalidOperationException("Не удалось создать временный файл общих параметров.");
                    var group = file.Groups.Create(EvdefenProduct.Name + " Import");
                    foreach (var row in shared)
                    {
                        var options = RevitCompat.DefinitionOptions(row.Name, row.DataTypeKey);
                        options.GUID = Guid.Parse(row.Guid);
                        definitions[row.Guid] = group.Definitions.Create(options) as ExternalDefinition;
                    }
                }

                using (var tx = new Transaction(target, EvdefenProduct.Name + ": импорт параметров семейства"))
                {
                    tx.Start();
                    foreach (var row in request.SourceParameters)
                    {
                        try
                        {
                            if (manager.Parameters.Cast<FamilyParameter>().Any(x => string.Equals(x.Definition.Name, row.Name, StringComparison.CurrentCultureIgnoreCase)))
                            { failed.Add(row.Name + ": уже существует"); continue; }
                            FamilyParameter created;
                            if (row.Shared && !request.ConvertToFamily && definitions.TryGetValue(row.Guid ?? "", out var external) && external != null)
                                created = RevitCompat.AddFamilyParameter(manager, external, row.GroupKey, row.Instance);
                            else created = RevitCompat.AddFamilyParameter(manager, row.Name, row.GroupKey, row.DataTypeKey, row.Instance);
                            map[row.Name] = created; added++;
                        }
                        catch (Exception ex) { failed.Add(row.Name + ": " + ex.Message); }
                    }
                    foreach (var row in request.SourceParameters.Where(x => !string.IsNullOrWhiteSpace(x.Formula)))
                        if (map.TryGetValue(row.Name, out var parameter))
                        {
                            try { manager.SetFormula(parameter, row.Formula); }
                            catch (Exception ex) { failed.Add(row.Name + " (формула): " + ex.Message); }
                        }
                    tx.Commit();
                }
            }
            finally
            {
                try { app.Application.SharedParametersFilename = originalPath; } catch { }
                if (!string.IsNullOrWhiteSpace(temporaryPath))
                    try { File.Delete(temporaryPath); } catch { }
            }
            return new FamilyParameterResponse
            {
                Refresh = true,
                Message = "Добавлено параметров: " + added + (failed.Count == 0 ? "." : ". Замечаний: " + failed.Count + ". " + string.Join("; ", failed.Take(4)))
            };
        }

        static SourceParameterRow Source(FamilyParameter parameter)
        {
            return new SourceParameterRow
            {
                Name = parameter.Definition.Name,
                Shared = parameter.IsShared,
                Guid = parameter.IsShared ? parameter.GUID.ToString("D") : "",
                GroupKey = RevitCompat.GroupKey(parameter.Definition),
                DataTypeKey = RevitCompat.DataTypeKey(parameter.Definition),
                Instance = parameter.IsInstance,
                Formula = parameter.Formula ?? ""
            };
        }

        static string DocumentKey(Document document)
        {
            string path = null;
            try { path = document.PathName; } catch { }
            return (string.IsNullOrWhiteSpace(path) ? "unsaved:" + document.Title : "path:" + path) +
                   "|family:" + document.IsFamilyDocument;
        }

        static bool SameDocument(Document left, Document right)
        { return string.Equals(DocumentKey(left), DocumentKey(right), StringComparison.OrdinalIgnoreCase); }

        static FamilyParameterResponse Read(Document doc, FamilyManager manager)
        {
            var parameters = manager.Parameters.Cast<FamilyParameter>().ToList();
            var elements = parameters.ToDictionary(x => x.Id.IntegerValue, x => new Dictionary<int, AssociatedElementRow>());
            foreach (var parameter in parameters)
                foreach (Parameter element in parameter.AssociatedParameters.Cast<Parameter>())
                    AddElement(elements[parameter.Id.IntegerValue], element.Element);

            foreach (Dimension dimension in new FilteredElementCollector(doc).OfClass(typeof(Dimension)))
                AddLabeled(elements, dimension, () => dimension.FamilyLabel);

            foreach (BaseArray array in new FilteredElementCollector(doc).OfClass(typeof(LinearArray)).Cast<BaseArray>()
                                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(RadialArray)).Cast<BaseArray>()))
                AddLabeled(elements, array, () => array.Label);

            var response = new FamilyParameterResponse
                {
                    HasSnapshot = true,
                    DocumentKey = DocumentKey(doc),
                    DocumentTitle = doc.Title
                };
            foreach (var parameter in parameters)
            {
                var usedParameters = ReferencedParameters(parameter.Formula, parameters.Where(x => x.Id != parameter.Id));
                var dependentParameters = parameters
                    .Where(x => x.Id != parameter.Id &&
                        ReferencedParameters(x.Formula, new[] { parameter }).Count > 0)
                    .Select(x => x.Definition.Name)
                    .ToList();
                string formulaLinks =
                    (usedParameters.Count > 0 ? "Использует: " + string.Join(", ", usedParameters) : "") +
                    (usedParameters.Count > 0 && dependentParameters.Count > 0 ? "; " : "") +
                    (dependentParameters.Count > 0
                        ? "Используется в: " + string.Join(", ", dependentParameters) : "");
                response.Rows.Add(new FamilyParameterRow
                {
                    Id = parameter.Id.IntegerValue,
                    Name = parameter.Definition.Name,
                    Shared = parameter.IsShared,
                    Mode = parameter.IsReporting ? "Отчётный" : parameter.IsInstance ? "Экземпляр" : "Тип",
                    Group = GroupName(parameter.Definition.ParameterGroup),
                    Formula = parameter.Formula ?? "",
                    FormulaLinks = formulaLinks,
                    Elements = elements[parameter.Id.IntegerValue].Values
                        .OrderBy(x => x.Category).ThenBy(x => x.Name).ToList()
                });
            }
            response.Rows = response.Rows.OrderBy(x => x.Name).ToList();
            response.Message = "Параметров: " + response.Rows.Count + ". Связей с элементами: " + response.Rows.Sum(x => x.AssociatedCount) + ".";
            return response;
        }

        static List<string> ReferencedParameters(string formula, IEnumerable<FamilyParameter> candidates)
        {
            if (string.IsNullOrWhiteSpace(formula)) return new List<string>();
            return candidates.Select(x => x.Definition.Name)
                .Where(name => Regex.IsMatch(formula, @"(?<![\p{L}\p{N}_])" + Regex.Escape(name) + @"(?![\p{L}\p{N}_])", RegexOptions.IgnoreCase))
                .OrderBy(x => x)
                .ToList();
        }

        static void AddLabeled(Dictionary<int, Dictionary<int, AssociatedElementRow>> byParameter, Element element, Func<FamilyParameter> label)
        {
            FamilyParameter parameter = null;
            try { parameter = label(); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            if (parameter != null && byParameter.TryGetValue(parameter.Id.IntegerValue, out var target)) AddElement(target, element);
        }

        static void AddElement(Dictionary<int, AssociatedElementRow> target, Element element)
        {
            if (element != null)
                target[element.Id.IntegerValue] = new AssociatedElementRow
                {
                    Id = element.Id.IntegerValue,
                    Category = element.Category?.Name ?? "Без категории",
                    Name = ElementName(element)
                };
        }

        static string GroupName(BuiltInParameterGroup group)
        {
            try { return LabelUtils.GetLabelFor(group); } catch { return group.ToString(); }
        }

        static string ElementName(Element element)
        {
            string name = element.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return element.GetType().Name;
        }
    }
}
