/*
 * Checks and repairs the project binding of the ID_Кубика shared parameter, identified by a fixed
 * GUID. GetCubeIdParameterIssue reports the first unmet condition as a message, or null when all
 * conditions hold. EnsureCubeIdParameter makes the same conditions true, returning null on success
 * or an error message. If the document has no definition, it creates one from a temporary
 * shared-parameter file and then binds it. The binding goes by instance to the Generic Models
 * category only and allows values to vary across group instances. FindDefinition and
 * SameDefinition match definitions by GUID, not by name, in both methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Openings
{
    internal static class OpeningSharedParameterService
    {
        private const string ParameterName = "ID_Кубика";
        /// <summary>
        /// All matching uses this GUID, so a parameter with the same name but another GUID is
        /// treated as absent.
        /// </summary>
        internal static readonly Guid CubeIdGuid = new Guid("929fd806-03fb-47fd-bba1-a7f626230490");
        private const string Description = "Уникальный ID кубика, который используется для привязки отверстия, дабы отслеживать последующие изменения";

        /// <summary>
        /// The checks run in a fixed order and return the first failure. For example, a binding to
        /// Generic Models plus Walls passes the instance check but fails the category count check
        /// (2 ≠ 1).
        /// </summary>
        public static string GetCubeIdParameterIssue(Document document)
        {
            if (document == null || document.IsFamilyDocument)
            {
                return "Проверка доступна только в проекте Revit.";
            }

            Definition definition = FindDefinition(document);
            if (definition == null)
            {
                return "Не найден общий параметр «ID_Кубика».";
            }

            ElementBinding binding = null;
            // The binding map is walked to find the binding attached to the matching definition.
            // If none matches, binding stays null and the InstanceBinding test fails.
            DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                if (SameDefinition(document, iterator.Key))
                {
                    binding = iterator.Current as ElementBinding;
                    break;
                }
            }

            if (!(binding is InstanceBinding))
            {
                return "Параметр «ID_Кубика» не привязан по экземпляру.";
            }

            Category genericModels = GetBindableCategory(document, BuiltInCategory.OST_GenericModel);
            if (genericModels == null)
            {
                return "Категория «Обобщённые модели» недоступна для параметра «ID_Кубика».";
            }

            List<Category> categories = binding.Categories.Cast<Category>().ToList();
            if (categories.Count != 1 || categories[0].Id.IntegerValue != genericModels.Id.IntegerValue)
            {
                return "Параметр «ID_Кубика» должен быть привязан только к обобщённым моделям.";
            }

            // Variation across groups is a property of the definition stored in the project, so a
            // definition that is not an InternalDefinition fails this check.
            InternalDefinition internalDefinition = definition as InternalDefinition;
            if (internalDefinition == null || !internalDefinition.VariesAcrossGroups)
            {
                return "Для параметра «ID_Кубика» не включено изменение значений по экземплярам групп.";
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null or family document without doing anything. It opens its own
        /// Transaction, so it must be called while no other transaction is open on the document;
        /// failures from Revit reach the catch as a returned message.
        /// </summary>
        public static string EnsureCubeIdParameter(Document document)
        {
            if (document == null || document.IsFamilyDocument)
            {
                return null;
            }

            Definition definition = FindDefinition(document);
            // SharedParametersFilename is an application-wide setting, so the current value is
            // captured here and restored in finally even when nothing was changed.
            string oldSharedParametersFile = document.Application.SharedParametersFilename;
            string temporaryFile = null;
            try
            {
                if (definition == null)
                {
                    // A unique temporary name (GUID in "N" format) avoids clashing with other
                    // files. The file holds only a minimal header and one group, so the new
                    // definition lands in a file made for this purpose.
                    temporaryFile = Path.Combine(Path.GetTempPath(), "Evdefen-shared-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(temporaryFile, "# This is a Revit shared parameter file.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\nGROUP\t1\tEvdefen\r\n");
                    document.Application.SharedParametersFilename = temporaryFile;
                    DefinitionFile file = document.Application.OpenSharedParameterFile();
                    // The group is looked up by the product name and created if absent. Any null
                    // along the chain leaves definition null, which is reported below.
                    DefinitionGroup group = file?.Groups.get_Item(EvdefenProduct.Name) ?? file?.Groups.Create(EvdefenProduct.Name);
                    ExternalDefinitionCreationOptions options = RevitCompat.TextDefinitionOptions(ParameterName);
                    options.GUID = CubeIdGuid;
                    options.Description = Description;
                    options.UserModifiable = true;
                    options.Visible = true;
                    definition = group?.Definitions.Create(options);
                    if (definition == null)
                    {
                        return "Не удалось создать определение общего параметра «ID_Кубика».";
                    }
                }

                ElementBinding existingBinding = null;
                // PG_DATA is the default group; an existing binding's own group is kept so
                // ReInsert does not move the parameter in the UI.
                BuiltInParameterGroup parameterGroup = BuiltInParameterGroup.PG_DATA;
                DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition candidateDefinition = iterator.Key;
                    if (SameDefinition(document, candidateDefinition))
                    {
                        existingBinding = iterator.Current as ElementBinding;
                        InternalDefinition candidateInternalDefinition = candidateDefinition as InternalDefinition;
                        if (candidateInternalDefinition == null)
                        {
                            break;
                        }

                        parameterGroup = candidateInternalDefinition.ParameterGroup;
                        break;
                    }
                }

                Category genericModels = GetBindableCategory(document, BuiltInCategory.OST_GenericModel);
                if (genericModels == null)
                {
                    return "Категория «Обобщённые модели» недоступна для параметра «ID_Кубика».";
                }

                // Correct means an instance binding whose category set holds exactly one category,
                // Generic Models.
                bool bindingIsCorrect = existingBinding is InstanceBinding
                    && existingBinding.Categories.Cast<Category>().Count() == 1
                    && existingBinding.Categories.Cast<Category>().Any(x => x.Id.IntegerValue == genericModels.Id.IntegerValue);
                // When both binding and group variation are already correct, it returns without
                // opening a transaction, so repeated calls leave the document unchanged.
                if (bindingIsCorrect && FindDefinition(document) is InternalDefinition currentInternalDefinition && currentInternalDefinition.VariesAcrossGroups)
                {
                    return null;
                }

                using (Transaction transaction = new Transaction(document, EvdefenProduct.Name + " — параметр ID кубика"))
                {
                transaction.Start();
                if (!bindingIsCorrect)
                {
                    CategorySet categories = document.Application.Create.NewCategorySet();
                    categories.Insert(genericModels);
                    InstanceBinding binding = document.Application.Create.NewInstanceBinding(categories);
                    // Insert is used for a new binding and ReInsert to replace an existing one. A
                    // false return rolls back the whole transaction.
                    if (existingBinding == null
                        ? !document.ParameterBindings.Insert(definition, binding, parameterGroup)
                        : !document.ParameterBindings.ReInsert(definition, binding, parameterGroup))
                    {
                        transaction.RollBack();
                        return "Revit не добавил параметр «ID_Кубика» в обобщённые модели.";
                    }
                }

                // The definition is looked up again after binding, because a definition created
                // from the temporary file becomes a project SharedParameterElement only once it is
                // inserted.
                InternalDefinition internalDefinition = FindDefinition(document) as InternalDefinition;
                if (internalDefinition == null)
                {
                    transaction.RollBack();
                    return "Не удалось настроить общий параметр «ID_Кубика» для экземпляров групп.";
                }

                // Group variation is switched on only when it is off, inside the same transaction
                // as the binding change.
                if (!internalDefinition.VariesAcrossGroups)
                {
                    internalDefinition.SetAllowVaryBetweenGroups(document, true);
                }

                // A commit that does not end as Committed is reported as a message, not thrown;
                // the using block then disposes the transaction.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return "Revit отменил добавление параметра «ID_Кубика».";
                }
                    EvdefenLogger.Info("Общий параметр ID_Кубика привязан только к обобщённым моделям; изменение значений по экземплярам групп включено.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Не удалось добавить общий параметр ID_Кубика.", ex);
                return ex.Message;
            }
            finally
            {
                // Restoring the path and deleting the temporary file are each guarded separately,
                // so a failure in one does not skip the other or replace the method's result.
                try { document.Application.SharedParametersFilename = oldSharedParametersFile; }
                catch { }
                try
                {
                    if (!string.IsNullOrWhiteSpace(temporaryFile) && File.Exists(temporaryFile))
                    {
                        File.Delete(temporaryFile);
                    }
                }
                catch { }
            }
        }

        private static Definition FindDefinition(Document document)
        {
            // A direct GUID lookup of the SharedParameterElement is tried first. The binding-map
            // scan handles definitions that the lookup does not find.
            SharedParameterElement sharedParameter = SharedParameterElement.Lookup(document, CubeIdGuid);
            if (sharedParameter != null)
            {
                return sharedParameter.GetDefinition();
            }

            DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (SameDefinition(document, definition))
                {
                    return definition;
                }
            }

            return null;
        }

        private static bool SameDefinition(Document document, Definition candidate)
        {
            ExternalDefinition external = candidate as ExternalDefinition;
            if (external != null && external.GUID == CubeIdGuid)
            {
                return true;
            }

            InternalDefinition internalDefinition = candidate as InternalDefinition;
            // An InternalDefinition is matched through the element its Id points to. Only a
            // SharedParameterElement with the cube GUID counts, so project parameters never match.
            SharedParameterElement sharedParameter = internalDefinition == null
                ? null
                : document.GetElement(internalDefinition.Id) as SharedParameterElement;
            return sharedParameter != null && sharedParameter.GuidValue == CubeIdGuid;
        }

        private static Category GetBindableCategory(Document document, BuiltInCategory categoryId)
        {
            Category category = document.Settings.Categories.get_Item(categoryId);
            // Returns null both when the category does not exist and when it does not accept bound
            // parameters. Callers report both cases with the same message.
            return category != null && category.AllowsBoundParameters ? category : null;
        }
    }
}
