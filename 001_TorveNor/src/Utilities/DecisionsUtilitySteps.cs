/*
 * Copies a designer project folder into a new folder with the same parent, duplicating each
 * element registration in it and optionally repointing copied flows at the copies.
 * CloneDesignerProject creates the folder and calls CopyElementRegistration for every
 * ElementRegistration entity, building a map from old to new registration IDs. If asked, it then
 * passes that map to ResetIds, which rewrites references inside the copied flows. Database work
 * goes through a per-instance ORM and messages go to one static log.
 */
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps;
using TorveNor.ServiceLayer;
using TorveNor.ServiceLayer.Services.ConfigurationStorage;
using TorveNor.ServiceLayer.Services.Folder;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Data.ORMapper;
using TorveNor.Design.ConfigurationStorage;
using System;
using System.Collections.Generic;

namespace TorveNor.Utilities
{
    [AutoRegisterMethodsOnClass(true, "Integration", "Designer Projects", RegisterForAgents = false)]
    public class DecisionsUtilitySteps
    {
        [ExcludeMethodOnAutoRegister]
        public static void Test()
        {
            log.LogDebug(null, "no");
        }

        public void CloneDesignerProject(string folderId, bool updateRuleAndFlowReferences)
        {
            // Work runs under the current user context; with none, the method throws before
            // anything is created.
            AbstractUserContext auc = UserContextHolder.GetCurrent();
            if (auc == null)
            {
                throw new Exception("No user present to run this flow step");
            }

            Folder currentfolder = FolderService.Instance.GetByID(auc, folderId);
            // The new folder must be saved before copying, because CopyElementRegistration checks
            // that the target folder exists and that the user may add to it.
            Folder folder = new Folder();
            folder.FolderID = Guid.NewGuid().ToString();
            folder.EntityName = "Copy of " + currentfolder.FolderName;
            folder.FolderBehaviorType = currentfolder.FolderBehaviorType;
            folder.EntityFolderID = currentfolder.EntityFolderID;
            FolderService.Instance.Save(auc, folder);

            // Keys are source registration IDs and values are the copies' new
            // ComponentRegistrationIds; entities of other types never enter the map.
            Dictionary<string, string> oldElementNewElementMap = new Dictionary<string, string>();

            EntityHeaderData[] eds = FolderService.Instance.GetAllEntities(auc, currentfolder.FolderID);
            foreach (EntityHeaderData element in eds)
            {
                if (element.TypeName == typeof(ElementRegistration).FullName)
                {
                    // The copy is named by appending " Copy" to the source name, e.g. "Order Flow"
                    // becomes "Order Flow Copy"; passing true also carries over configuration
                    // data.
                    string newRegistrationId = CopyElementRegistration(auc, element.Id, folder.FolderID, element.EntityName + " Copy", true);
                    oldElementNewElementMap[element.Id] = newRegistrationId;
                }
            }

            // Without this step, copied flows keep pointing at the original elements.
            if (updateRuleAndFlowReferences)
            {
                this.ResetIds(auc, oldElementNewElementMap);
            }
        }

        /// <summary>
        /// Only copies whose short name is "Flow" are rewritten; other copied elements are left as
        /// stored.
        /// </summary>
        private void ResetIds(AbstractUserContext auc, Dictionary<string, string> oldElementNewElementMap)
        {
            foreach (string newElementId in oldElementNewElementMap.Values)
            {
                ElementRegistration newElement = ConfigurationStorageService.Instance.GetByID(auc, newElementId);
                if (newElement.GetEntityShortName() == "Flow")
                {
                    Flow f = (Flow)ObjectGraphSerializer.Deserialize(newElement.GetData(false));
                    foreach (FlowStep step in f.Steps)
                    {
                        // IsAssignableFrom also accepts subclasses of ElementRegistrationStepBase,
                        // so every step that wraps a registration is checked.
                        if (typeof(ElementRegistrationStepBase).IsAssignableFrom(step.WrappedStep.GetType()))
                        {
                            string oldElementId = ((ElementRegistrationStepBase)step.WrappedStep).RegistrationId;
                            // A step pointing at an element that was copied from the same folder
                            // is switched to that element's copy; references to elements outside
                            // the map stay unchanged.
                            if (oldElementNewElementMap.ContainsKey(oldElementId))
                            {
                                ((ElementRegistrationStepBase)step.WrappedStep).SetRegistrationIdWithoutRefresh(oldElementNewElementMap[oldElementId]);
                            }
                        }
                    }
                    // The flow is reserialized and saved even when none of its steps changed.
                    newElement.SetData(ObjectGraphSerializer.Serialize(f));
                    ConfigurationStorageService.Instance.Save(UserContextHolder.GetCurrent(), newElement);
                }
            }
        }

        private string CopyElementRegistration(AbstractUserContext userContext, string registrationId, string folderId, string newName, bool copyData)
        {
            if (string.IsNullOrEmpty(registrationId))
                throw new ArgumentException("entityId cannot be null nor empty", "registrationId");

            if (string.IsNullOrEmpty(folderId))
                throw new ArgumentException("folderId cannot be null nor empty", "folderId");

            if (string.IsNullOrEmpty(newName))
                throw new ArgumentException("New Element Name cannot be null or empty", "newName");

            // The permission value can combine several flags, so the mask isolates CanAdd and
            // requires it to be set.
            FolderPermission newParentEffectivePermission = FolderService.Instance.GetAccountEffectivePermission(userContext, folderId, userContext.GetAccount().AccountID);

            if (FolderPermission.CanAdd != (FolderPermission.CanAdd & newParentEffectivePermission))
            {
                string msg = string.Format("User doesn't have 'CanAdd' permission on folder '{0}'", folderId);
                log.LogError(this, msg);
                throw new UserNotAuthorizedException(msg);
            }

            // A missing source registration yields null, which becomes an EntityNotFoundException
            // carrying the type name and ID.
            ElementRegistration sourceReg = orm.Fetch(registrationId);

            if (sourceReg == null)
            {
                EntityNotFoundException newEx = new EntityNotFoundException(string.Format("ElementRegistration '{0}' does not exist", registrationId));

                newEx.EntityTypeName = typeof(ElementRegistration).FullName;
                newEx.EntityID = registrationId;

                throw newEx;
            }

            if (!orm.Exists(typeof(Folder), folderId))
            {
                FolderNotFoundException newEx = new FolderNotFoundException(string.Format("Folder '{0}' does not exist", folderId));
                newEx.FolderID = folderId;

                throw newEx;
            }

            // The loop counts non-deleted registrations in the target folder with the same name
            // and class, renaming until none match. For example, if "A Copy" exists, it tries "A
            // Copy [0]", then "A Copy [1]". Each candidate is built from the original name, so
            // suffixes never stack.
            string cleanName = newName;
            int counter = 0;
            bool isUnique;

            do
            {
                WhereCondition[] conditions = new WhereCondition[4];
                conditions[0] = new FieldWhereCondition("entity_folder_id", QueryMatchType.Equals, folderId) { FieldConverter = new KeyFieldConverter() };
                conditions[1] = new FieldWhereCondition("entity_name", QueryMatchType.Equals, cleanName);
                // When the source has no class name, the condition tests for null instead of
                // comparing for equality.
                conditions[2] = new FieldWhereCondition("class_name", sourceReg.ClassName != null
                                                                          ? QueryMatchType.Equals
                                                                          : QueryMatchType.IsNull, sourceReg.ClassName);
                conditions[3] = LogicalDeleteHelper.GetDeletedWhere();

                string tableName = ORMEntityAttribute.Of(typeof(ElementRegistration)).GetTableName(typeof(ElementRegistration));
                isUnique = orm.RunQueryForCount(new SimpleSelectStatement(tableName, new AndWhereSet(conditions))) == 0;

                if (!isUnique)
                    cleanName = string.Format("{0} [{1}]", newName, counter++);
            } while (!isUnique);

            ElementRegistration newReg = (ElementRegistration)sourceReg.CloneData();

            // The flag starts false so the first store writes the record without configuration
            // data; the bytes are added afterwards only when requested.
            newReg.HasConfiguratonData = false;

            newReg.EntityFolderID = folderId;
            newReg.EntityName = cleanName;
            // The fresh GUID gives the copy its own identity and is the value this method returns.
            newReg.ComponentRegistrationId = Guid.NewGuid().ToString();

            // Copy ExtensionData
            if (sourceReg.ExtensionData is ICloneable)
            {
                AbstractEntityExtensionData clonedExtensionData = (AbstractEntityExtensionData)(((ICloneable)sourceReg.ExtensionData).Clone());
                clonedExtensionData.ExtensionId = Guid.NewGuid().ToString();
                clonedExtensionData.EntityId = newReg.ComponentRegistrationId;
                newReg.ExtensionData = clonedExtensionData;
            }
            else
                log.LogWarn(null, string.Format("ElementRegistration {0} has extended data {1} that doesn't implement ICloneable", sourceReg.ComponentRegistrationId, sourceReg.ExtensionData));

            newReg.InputData = sourceReg.InputData;
            newReg.OutcomeData = sourceReg.OutcomeData;
            log.LogDebug(null, "creating cloned ElementRegistration");
            orm.Store(newReg);
            // With copyData false, or a source without data, the copy stays stored once with its
            // data flag false.
            if (copyData && sourceReg.HasConfiguratonData)
            {
                byte[] bytes = sourceReg.GetData(false);

                log.LogDebug(null, "copying configuration data");

                newReg.SetData(bytes);
                orm.Store(newReg);
            }

            return  newReg.ComponentRegistrationId;
        }

        /// <summary>
        /// All lookups, counts and stores in CopyElementRegistration go through this ORM for
        /// ElementRegistration.
        /// </summary>
        protected ORM<ElementRegistration> orm = new ORM<ElementRegistration>();
        private static Log log = new Log("Utility Steps");
    }

}
