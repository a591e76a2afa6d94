/*
 * Stores and queries managed-system records (minions) for one organization at a time by turning
 * each operation into filter expressions, projections and change sets that the injected provider
 * runs. Reads that receive auth policies narrow their results in one of two ways: by a
 * ReadMetadata resource pattern, or (in the policy-aware QueryMinions) by per-minion access lists
 * built from five ManagedSystem read actions. Those lists feed a filter transform and a projection
 * collector whose checks later strip unauthorized fields. Most writes build a Changes set and also
 * stamp the record's LastUpdatedTimestamp. Insertions, UpdateMinionData and successful
 * connection-state updates raise MinionUpdated after the provider call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Holds no state besides the provider and the event, so every member call reads from or writes
    /// to the provider directly.
    /// </summary>
    public class MinionsDataStore : IMinionsDataStore
    {
        private ISelectableDataProvider<MinionEntry> _provider;

        /// <summary>
        /// Raised through OnMinionUpdated by AddMinion, AddMinionsInApprovedState, UpdateMinionData
        /// (and so UpdateMinionGrains) and UpdateMinionConnectionState. The returned task is
        /// awaited before those methods finish.
        /// </summary>
        public event AsyncEventHandler<MinionUpdatedEventArgs>? MinionUpdated;

        public MinionsDataStore(ISelectableDataProvider<MinionEntry> provider)
        {
            // A null provider fails at construction rather than on the first call.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// Filters on both Id and OrgId, so a minion id from another organization yields null. If
        /// several records matched, only the first returned by the provider is used.
        /// </summary>
        public async Task<MinionEntry?> GetMinion(string orgId, string minionId)
        {
            var minions = await _provider.Get(minion => minion.Id == minionId && minion.OrgId == orgId);
            return minions.FirstOrDefault();
        }

        public async Task<IEnumerable<MinionEntry>> QueryMinions(string orgId, IEnumerable<string>? minionIds)
        {
            var query = (Expression<Func<MinionEntry, bool>>)(m => m.OrgId == orgId);
            // A null list means every minion in the organization. An empty list adds a Contains
            // over nothing, so no record matches.
            if (minionIds != null)
                query = query.And(m => minionIds.Contains(m.Id));
            return await _provider.Get(query);
        }

        /// <summary>
        /// Runs the policy-aware query in four stages: reject callers without any read action,
        /// compute per-minion access rights, rewrite the caller's filter and projection with those
        /// rights, then strip fields the checks forbid. The Query object passed in is mutated: its
        /// Filter, Projection and both transforms are replaced.
        /// </summary>
        public async Task<IEnumerable<object>> QueryMinions(string orgId, IEnumerable<AuthPolicy> policies, Query query)
        {
            // This is only a coarse check that some policy grants one of the five actions on any
            // resource. The per-minion decision is made below, in
            // GroupMinionsByReadMembersPrivilege.
            if (!HasAnyManagedSystemReadAction(policies))
            {
                throw new AuthorizationException();
            }

            // Passing null loads the id and workspace of every minion in the organization, because
            // access rights are computed for each one before the real query runs.
            var minionWorkspacePairs = await GetWorkspaceForMinions(orgId, null);
            var minionResourceIds = minionWorkspacePairs.Select(pair => new ResourceId(pair.MinionId, pair.Workspace));
            var accessRightsByResourceAndMember = GroupMinionsByReadMembersPrivilege(minionResourceIds, policies);
            query ??= new Query();
            // An empty filter is replaced so the transform below always receives an expression to
            // combine with the policy checks.
            if (String.IsNullOrEmpty(query.Filter))
            {
                query.Filter = QueryExtensions.CreateDefaultFilter();
            }

            // The original projection text is kept in projection because the single-field branch
            // later uses it as a property name. The provider only sees the parsed form.
            var (parsedProjection, singleField) = ProjectionAuthentication.CreateProjection<MinionEntry>(query.Projection);
            var projection = query.Projection;
            query.Projection = parsedProjection;

            // The final predicate is org filter AND member filter AND the caller's filter with
            // policy checks inserted, and the combined expression is then passed through
            // VersionComparatorExpressionReplacerVisitor. The member filter drops every minion for
            // which the caller holds none of the five read actions, even when the caller's filter
            // would match it.
            query.FilterExpressionTransform =
                e =>
                {
                    var orgFilter = (Expression<Func<MinionEntry, bool>>)(minion => minion.OrgId == orgId);
                    var membersFilter =
                        (Expression<Func<MinionEntry, bool>>)(minion => accessRightsByResourceAndMember.ResourcesThatCanAccessAtLeastOneMember.Contains(minion.Id));
                    var contextFilter = QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(e, accessRightsByResourceAndMember, minion => minion.Id) as Expression<Func<MinionEntry, bool>>;

                    var expressionInsertedChecks = orgFilter.And(membersFilter).And(contextFilter);

                    var expressionVisitor = new VersionComparatorExpressionReplacerVisitor();
                    return expressionVisitor.Visit(expressionInsertedChecks) as Expression<Func<MinionEntry, bool>>;
                };

            // The collector records, while the projection transform runs inside Execute, which
            // checks apply to each projected member. StripUnauthorizedData reads collector.Checks
            // afterwards, so it must come after the query has executed.
            var collector = new QueryProjectionPolicyVisitor<MinionEntry>(accessRightsByResourceAndMember);

            query.ProjectionExpressionTransform = e => collector.Execute(e);
            var result = await query.Execute(_provider);
            var data = ProjectionAuthentication.StripUnauthorizedData(result, collector.Checks);

            if (singleField)
            {
                // Project out the enclosed field.
                return data.Select(r => r.GetType().GetProperty(projection)!.GetValue(r)).ToList();
            }

            return data;
        }

        public async Task<IEnumerable<MinionWorkspacePair>> GetWorkspaceForMinions(string orgId, IEnumerable<string>? minionIds)
        {
            // Reuses the id/workspace lookup and only reshapes each ResourceId into a
            // MinionWorkspacePair.
            var minionWorkspacePairs = await GetMinionsResourceIds(orgId, minionIds);
            return minionWorkspacePairs.Select(pair => new MinionWorkspacePair(pair.Resource, pair.Workspace));
        }

        public async Task<IEnumerable<ResourceId>> GetMinionsResourceIds(string orgId, IEnumerable<string>? minionIds)
        {
            // Same org and optional id-list filter as QueryMinions without policies; null ids
            // means the whole organization.
            var query = (Expression<Func<MinionEntry, bool>>)(m => m.OrgId == orgId);
            if (minionIds != null)
                query = query.And(m => minionIds.Contains(m.Id));
            // Projects only Id and Workspace, which are the two values PolicyEvaluator needs to
            // build a ResourceId.
            var minions = await _provider.Get(query, new PaginationQuery(), m => new { m.Id, m.Workspace });
            return minions.Select(m => new ResourceId(m.Id, m.Workspace));
        }

        private bool HasAnyManagedSystemReadAction(IEnumerable<AuthPolicy> policies)
        {
            // Short-circuits on the first granted action; it does not look at which minions the
            // actions cover.
            return PolicyEvaluator.HasAction(AuthorizationActions.ManagedSystem.ReadGrains, policies) ||
                   PolicyEvaluator.HasAction(AuthorizationActions.ManagedSystem.ReadFeeds, policies) ||
                   PolicyEvaluator.HasAction(AuthorizationActions.ManagedSystem.ReadPackages, policies) ||
                   PolicyEvaluator.HasAction(AuthorizationActions.ManagedSystem.ReadSysApi, policies) ||
                   PolicyEvaluator.HasAction(AuthorizationActions.ManagedSystem.ReadMetadata, policies);
        }

        /// <summary>
        /// Evaluates each of the five read actions for every minion and records the minion id in
        /// the list of each action allowed. For example, a minion allowed ReadGrains and
        /// ReadMetadata lands in the grains list, the not-configured list and the at-least-one
        /// list; a minion allowed nothing lands in no list and is excluded by the member filter in
        /// QueryMinions. Duplicate resource ids in the input would be added twice to each list.
        /// </summary>
        private ResourcesByMemberAccessRights<MinionEntry> GroupMinionsByReadMembersPrivilege(IEnumerable<ResourceId> minionResourceIds, IEnumerable<AuthPolicy> policies)
        {
            var canAccessGrains = new List<string>();
            var canAccessFeeds = new List<string>();
            var canAccessPackages = new List<string>();
            var canAccessSysApi = new List<string>();
            var canAccessNotConfigured = new List<string>();
            var canAccessAtLeastOneMember = new List<string>();

            foreach (var minionResourceId in minionResourceIds)
            {
                bool canAccessAtLeastOne = false;
                if (PolicyEvaluator.IsAllowed(minionResourceId, AuthorizationActions.ManagedSystem.ReadGrains, policies))
                {
                    canAccessGrains.Add(minionResourceId.Resource);
                    canAccessAtLeastOne = true;
                }
                if (PolicyEvaluator.IsAllowed(minionResourceId, AuthorizationActions.ManagedSystem.ReadFeeds, policies))
                {
                    canAccessFeeds.Add(minionResourceId.Resource);
                    canAccessAtLeastOne = true;
                }
                if (PolicyEvaluator.IsAllowed(minionResourceId, AuthorizationActions.ManagedSystem.ReadPackages, policies))
                {
                    canAccessPackages.Add(minionResourceId.Resource);
                    canAccessAtLeastOne = true;
                }
                if (PolicyEvaluator.IsAllowed(minionResourceId, AuthorizationActions.ManagedSystem.ReadSysApi, policies))
                {
                    canAccessSysApi.Add(minionResourceId.Resource);
                    canAccessAtLeastOne = true;
                }
                if (PolicyEvaluator.IsAllowed(minionResourceId, AuthorizationActions.ManagedSystem.ReadMetadata, policies))
                {
                    canAccessNotConfigured.Add(minionResourceId.Resource);
                    canAccessAtLeastOne = true;
                }
                if (canAccessAtLeastOne)
                {
                    canAccessAtLeastOneMember.Add(minionResourceId.Resource);
                }
            }

            var resourcesAccessRights = new ResourcesByMemberAccessRights<MinionEntry>();
            resourcesAccessRights.SetResourcesThatCanAccessMember(minion => minion.Grains, canAccessGrains);
            resourcesAccessRights.SetResourcesThatCanAccessMember(minion => minion.Feeds, canAccessFeeds);
            resourcesAccessRights.SetResourcesThatCanAccessMember(minion => minion.Packages, canAccessPackages);
            resourcesAccessRights.SetResourcesThatCanAccessMember(minion => minion.SysApi, canAccessSysApi);
            // Internals gets an empty list, so through QueryMinions no policy can expose that
            // member on any minion.
            resourcesAccessRights.SetResourcesThatCanAccessMember(minion => minion.Internals, new List<string>());
            // ReadMetadata controls every member not registered above, so fields outside Grains,
            // Feeds, Packages, SysApi and Internals follow this list.
            resourcesAccessRights.SetResourcesThatCanAccessNotConfiguredMembers(canAccessNotConfigured);
            resourcesAccessRights.ResourcesThatCanAccessAtLeastOneMember = canAccessAtLeastOneMember;

            return resourcesAccessRights;
        }

        /// <summary>
        /// Registers minions as APPROVED, inserting new records. For ids that already exist, it
        /// resets only those not currently in a connected state. Events are then raised for each
        /// requested minion that was not skipped.
        /// </summary>
        public async Task AddMinionsInApprovedState(string orgId, IEnumerable<MinionWorkspacePair> minionWorkspaces)
        {
            // One stamp is shared by creation, update and connection timestamps so every record in
            // the batch carries the same time.
            var stamp = DateTime.Now;
            var connected = new MinionConnection()
            {
                LastUpdatedTimestamp = stamp,
                Data = new MinionConnectionData()
                {
                    State = MinionState.APPROVED,
                }
            };

            var status = new MinionDictionaryDataProperty()
            {
                LastUpdatedTimestamp = stamp,
                Data = new Dictionary<string, object>(),
            };

            // The Select is deferred: it runs once for Insert and again in the event loop below,
            // building fresh entries with the same values. Within one enumeration all entries
            // share the same connected and status instances.
            var minions = minionWorkspaces.Select(item => new MinionEntry()
            {
                Id = item.MinionId,
                Workspace = item.Workspace,
                OrgId = orgId,
                CreatedTimestamp = stamp,
                LastUpdatedTimestamp = stamp,
                Connected = connected,
                Status = status,
                Internals = new MinionInternalProperties()
            }).AsEnumerable();
            var skipped = new List<string>();

            try
            {
                await _provider.Insert(minions);
            }
            catch (ProviderDuplicateKeyException<MinionEntry> ex)
            {
                foreach (var duplicated in ex.DuplicateItems)
                {
                    // Existing records get a new connection block, the duplicate item's workspace
                    // and the org id. Their other properties, such as Grains and Status, are left
                    // as stored.
                    var changes = new Changes<MinionEntry>
                    {
                        {minion => minion.LastUpdatedTimestamp, stamp},
                        {minion => minion.Connected, connected},
                        {minion => minion.Workspace, duplicated.Workspace},
                        {minion => minion.OrgId, orgId},
                    };
                    // The filter excludes records whose state is CONNECTED,
                    // CONNECTED_REFRESH_PENDING or CONNECTED_REFRESH_FAILED, and records with no
                    // Connected value. For example, an existing CONNECTED minion makes Update
                    // return 0 and its id is skipped, while a DISCONNECTED one is reset to
                    // APPROVED and still gets an event.
                    if (await _provider.Update(
                        minion => minion.OrgId == duplicated.OrgId && minion.Id == duplicated.Id && minion.Connected != null && minion.Connected.Data.State != MinionState.CONNECTED_REFRESH_FAILED && minion.Connected.Data.State != MinionState.CONNECTED_REFRESH_PENDING && minion.Connected.Data.State != MinionState.CONNECTED,
                        changes) == 0)
                    {
                        skipped.Add(duplicated.Id);
                    }
                }
            }
            // Events fire for every requested minion except duplicates whose update was skipped,
            // and report the APPROVED state.
            foreach (var minion in minions.Where(minion => !skipped.Contains(minion.Id)))
            {
                await OnMinionUpdated(minion.Id, minion.OrgId, minion.Connected.Data.State, new List<UpdatableMinionProperty> { UpdatableMinionProperty.State });
            }
        }

        /// <summary>
        /// A null state is passed through for updates that did not touch the connection, as
        /// UpdateMinionData does when no state is given.
        /// </summary>
        private Task OnMinionUpdated(string minionId, string orgId, MinionState? state, List<UpdatableMinionProperty> fields)
        {
            return MinionUpdated.InvokeAsync(this, new MinionUpdatedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                NewConnectionState = state,
                UpdatedFields = fields
            });
        }

        public async Task UpdateMinionActivation(string orgId, IEnumerable<string> minionIds, bool activated, string licenseName, string licenseVersion)
        {
            // An empty id list returns before building changes, so the provider is not called.
            if (!minionIds.Any())
            {
                return;
            }

            var timestamp = DateTime.Now;
            var changes = new Changes<MinionEntry>();
            // The activation data and timestamps are replaced as a whole on each matching record.
            // Ids that match no record in the organization are ignored, and the updated count is
            // discarded.
            var activationData = new MinionActivationData
            {
                Activated = activated,
                LicenseName = licenseName,
                LicenseVersion = licenseVersion
            };
            var activation = new MinionActivation() { Data = activationData, LastUpdatedTimestamp = timestamp };
            changes.Add(minion => minion.LastUpdatedTimestamp, timestamp);
            changes.Add(minion => minion.Activation, activation);

            await _provider.Update(minion => minion.OrgId == orgId && minionIds.Contains(minion.Id), changes);
        }

        public Task<IEnumerable<MinionActivationPair>> GetActivatedMinionsFromList(string orgId, IEnumerable<string> minionIds)
        {
            // Only records whose Activation and Activation.Data are both present and flagged
            // Activated are returned. Ids that are absent or not activated simply drop out of the
            // result.
            return _provider.Get(
                minion => minion.OrgId == orgId && minionIds.Contains(minion.Id) && minion.Activation != null && minion.Activation.Data != null && minion.Activation.Data.Activated,
                projection: minion => new MinionActivationPair { MinionId = minion.Id, Activation = minion.Activation });
        }

        public Task<long> GetConnectedMinionsCount(string orgId, IEnumerable<AuthPolicy> policies)
        {
            // Restricts the count to minions matching the caller's ReadMetadata resource pattern
            // over id and workspace, then to the three connected states in this organization.
            var readMetadataFilterPattern = PolicyEvaluator.GetResourcePattern(AuthorizationActions.ManagedSystem.ReadMetadata, policies);
            var filterExpression = PolicyEvaluator.ToLambda<MinionEntry>(minion => minion.Id, minion => minion.Workspace, readMetadataFilterPattern);
            return _provider.Count(filterExpression.And(minion => minion.OrgId == orgId && (minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_FAILED || minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_PENDING || minion.Connected.Data.State == MinionState.CONNECTED)));
        }

        public async Task<long> GetDisconnectedMinionsCount(string orgId, IEnumerable<AuthPolicy> policies)
        {
            var readMetadataFilterPattern = PolicyEvaluator.GetResourcePattern(AuthorizationActions.ManagedSystem.ReadMetadata, policies);
            var filterExpression = PolicyEvaluator.ToLambda<MinionEntry>(minion => minion.Id, minion => minion.Workspace, readMetadataFilterPattern);
            // Uses the same ReadMetadata restriction as the connected count but counts
            // DISCONNECTED, ACTIVATED_WITHOUT_CONNECTION and APPROVED records.
            return await _provider.Count(
                filterExpression.And(
                    minion => minion.OrgId == orgId
                    && (
                        minion.Connected.Data.State == MinionState.DISCONNECTED
                        || minion.Connected.Data.State == MinionState.ACTIVATED_WITHOUT_CONNECTION
                        || minion.Connected.Data.State == MinionState.APPROVED)));
        }

        /// <summary>
        /// Gets the total number of minions that have an id that is in the minionIds list.
        /// </summary>
        public Task<long> GetMinionsCountWithId(string orgId, IEnumerable<AuthPolicy> policies, IEnumerable<string> minionIds)
        {
            var readMetadataFilterPattern = PolicyEvaluator.GetResourcePattern(AuthorizationActions.ManagedSystem.ReadMetadata, policies);
            var filterExpression = PolicyEvaluator.ToLambda<MinionEntry>(minion => minion.Id, minion => minion.Workspace, readMetadataFilterPattern);
            // Ids that match no record or fall outside the ReadMetadata pattern are not counted,
            // and a repeated id counts its record once, so the result can be smaller than the
            // list.
            return _provider.Count(filterExpression.And(minion => minion.OrgId == orgId && minionIds.Contains(minion.Id)));
        }

        public async Task<IEnumerable<string>> GetAllMinionsIds(string orgId)
        {
            // Applies no policy filter; every id in the organization is returned.
            return await _provider.Get(
                minion => minion.OrgId == orgId,
                projection: minion => minion.Id);
        }

        /// <summary>
        /// Returns false only on a duplicate key; any other provider error propagates to the
        /// caller.
        /// </summary>
        public async Task<bool> AddMinion(MinionEntry minionInformation)
        {
            try
            {
                // Status is reset on the caller's object before the insert, so the argument is
                // changed even when the insert then fails as a duplicate.
                minionInformation.Status = new MinionDictionaryDataProperty() { LastUpdatedTimestamp = DateTime.Now, Data = new Dictionary<string, object>() };
                await _provider.Insert(minionInformation);
                // An entry without connection data is stored without raising MinionUpdated.
                if (minionInformation.Connected != null)
                {
                    await OnMinionUpdated(minionInformation.Id, minionInformation.OrgId, minionInformation.Connected.Data.State, new List<UpdatableMinionProperty> { UpdatableMinionProperty.State });
                }
                return true;
            }
            catch (ProviderDuplicateKeyException<MinionEntry>)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one change per non-null argument and records which fields changed. For example,
        /// only feeds given gives changes {Feeds, LastUpdatedTimestamp} and an event with
        /// UpdatedFields [Feeds] and a null state. The event is raised even when nothing was
        /// supplied or no record matched.
        /// </summary>
        public async Task<long> UpdateMinionData(string orgId, string minionId, DictionaryPropertyUpdater? grains, Dictionary<string, Dictionary<string, object>>? packages, Dictionary<string, object>? feeds, List<object>? sysapi, MinionState? state)
        {
            var timestamp = DateTime.Now;
            var changes = new Changes<MinionEntry>();
            var updatedFields = new List<UpdatableMinionProperty>();
            if (state != null)
            {
                changes.Add(minion => minion.Connected.Data.State, state);
                changes.Add(minion => minion.Connected.LastUpdatedTimestamp, timestamp);
                updatedFields.Add(UpdatableMinionProperty.State);
            }
            // A grains updater whose Items is null is ignored entirely, as if grains were null.
            if (grains != null && grains.Items != null)
            {
                // In override mode this can read the record's alias from the provider before the
                // update is sent.
                changes.AddRange(await MinionGrainsUpdater(orgId, minionId, grains, timestamp));
                updatedFields.Add(UpdatableMinionProperty.Grains);
            }
            if (packages != null)
            {
                changes.Add(minion => minion.Packages, new MinionPackagesDataProperty
                {
                    LastUpdatedTimestamp = timestamp,
                    Data = packages,
                    PackageVersions = MinionPackagesDataPropertyHelpers.BuildPackageVersionsDictionary(packages),
                });
                updatedFields.Add(UpdatableMinionProperty.Packages);
            }
            if (feeds != null)
            {
                changes.Add(minion => minion.Feeds, new MinionDictionaryDataProperty
                {
                    LastUpdatedTimestamp = timestamp,
                    Data = feeds
                });
                updatedFields.Add(UpdatableMinionProperty.Feeds);
            }
            if (sysapi != null)
            {
                changes.Add(minion => minion.SysApi, new MinionObjectListDataProperty
                {
                    LastUpdatedTimestamp = timestamp,
                    Data = sysapi
                });
                updatedFields.Add(UpdatableMinionProperty.Sysapi);
            }

            var updatedChanges = 0L;
            // The record-level timestamp is added only when there is a real change, so an empty
            // call leaves the record untouched and returns 0.
            if (changes.Any())
            {
                changes.Add(minion => minion.LastUpdatedTimestamp, timestamp);
                updatedChanges = await _provider.Update(minion => minion.OrgId == orgId && minion.Id == minionId, changes);
            }

            await OnMinionUpdated(minionId, orgId, state, updatedFields);
            return updatedChanges;
        }

        /// <summary>
        /// State and both timestamps use the caller's timestamp instead of the current time, which
        /// keeps them consistent with the staleness check in UpdateMinionConnectionState.
        /// </summary>
        private Changes<MinionEntry> GetMinionConnectionChanges(DateTime timestamp, MinionState state, bool updatePresence)
        {
            var changes = new Changes<MinionEntry>
            {
                {minion => minion.LastUpdatedTimestamp, timestamp},
                {minion => minion.Connected.Data.State, state},
                {minion => minion.Connected.LastUpdatedTimestamp, timestamp}
            };
            if (updatePresence)
            {
                changes.Add(minion => minion.Connected.LastPresentTimestamp, timestamp);
            }
            return changes;
        }

        /// <summary>
        /// Override replaces the whole Grains property; Update writes only the supplied keys. Any
        /// other option throws InvalidArgumentException, which UpdateMinionData lets propagate.
        /// </summary>
        private async Task<Changes<MinionEntry>> MinionGrainsUpdater(string orgId, string minionId, DictionaryPropertyUpdater grains, DateTime timestamp)
        {
            switch (grains.UpdateOptions)
            {
                case PropertiesUpdateOption.Override:
                    return await OverrideMinionGrainsWorker(orgId, minionId, grains.Items, timestamp);
                case PropertiesUpdateOption.Update:
                    return UpdateMinionGrainsWorker(grains.Items, timestamp);
                default:
                    throw new InvalidArgumentException();
            }
        }

        /// <summary>
        /// Each key becomes its own path change, so stored keys not in the input are kept. For
        /// example, stored {a:1, b:2} updated with {b:3} becomes {a:1, b:3}. An empty dictionary
        /// still refreshes the grains timestamp.
        /// </summary>
        private Changes<MinionEntry> UpdateMinionGrainsWorker(Dictionary<string, object>? grains, DateTime timestamp)
        {
            var changes = new Changes<MinionEntry>();
            if (grains != null)
            {
                foreach (var (key, value) in grains)
                {
                    changes.Add(minion => minion.Grains.Data[key], value);
                }
                changes.Add(minion => minion.Grains.LastUpdatedTimestamp, timestamp);
            }
            return changes;
        }

        /// <summary>
        /// Replaces all grains, then fills a missing alias from the "localhost" grain. For example,
        /// no stored alias and grains containing localhost = rig-01 sets Alias to rig-01; an
        /// existing alias is never overwritten here.
        /// </summary>
        private async Task<Changes<MinionEntry>> OverrideMinionGrainsWorker(string orgId, string minionId, Dictionary<string, object>? grains, DateTime timestamp)
        {
            var changes = new Changes<MinionEntry>();
            if (grains != null)
            {
                changes.Add(minion => minion.Grains, new MinionDictionaryDataProperty
                {
                    Data = grains,
                    LastUpdatedTimestamp = timestamp,
                });

                var aliases = await _provider.Get(
                    minion => minion.OrgId == orgId && minion.Id == minionId,
                    projection: minion => minion.Alias);
                // When no record matches, FirstOrDefault yields null, which is treated like an
                // empty alias.
                var alias = aliases.FirstOrDefault();

                if (string.IsNullOrEmpty(alias))
                {
                    if (grains.TryGetValue("localhost", out var hostName))
                    {
                        changes.Add(minion => minion.Alias, hostName);
                    }
                }
            }
            return changes;
        }

        public async Task RemoveMinions(string orgId, IEnumerable<string> minionIds)
        {
            // Deletes matching records without raising MinionUpdated. Ids not found in the
            // organization are ignored.
            await _provider.Delete(minion => minion.OrgId == orgId && minionIds.Contains(minion.Id));
        }

        public async Task<string> GetMinionBootTime(string orgId, string minionId)
        {
            // Throws KeyNotFoundException when the minion or the grain is absent; otherwise
            // returns the stored value's text form.
            var result = await GetMinionGrain(orgId, minionId, MinionMetadataConstants.MinionBootTimeGrainKey);
            return result.ToString()!;
        }

        public async Task<long> GetMinionProcessId(string orgId, string minionId)
        {
            var result = await GetMinionGrain(orgId, minionId, MinionMetadataConstants.MinionProcessIdGrainKey);
            // This is an unboxing cast, so the stored grain must be a boxed long; any other stored
            // type throws InvalidCastException.
            return (long)result;
        }

        public async Task<string> GetSystemImageInstalledTime(string orgId, string minionId, string defaultValue)
        {
            // Returns defaultValue when the minion or the grain is absent instead of throwing.
            var result = await GetMinionGrain(orgId, minionId, MinionMetadataConstants.MinionSystemImageInstalledTimeGrainKey, defaultValue);
            return result.ToString()!;
        }

        public async Task<object> GetMinionNetworkSettings(string orgId, string minionId)
        {
            return await GetMinionGrain(orgId, minionId, MinionMetadataConstants.NetworkSettingsGrainKey);
        }

        /// <summary>
        /// Merges the given keys into Grains through UpdateMinionData. Any exception, including a
        /// provider failure, turns into 0, which looks the same as a minion that did not match.
        /// </summary>
        public async Task<long> UpdateMinionGrains(string orgId, string minionId, Dictionary<string, object> grains)
        {
            try
            {
                return await UpdateMinionData(orgId, minionId, new DictionaryPropertyUpdater(grains, PropertiesUpdateOption.Update), null, null, null, null);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Replaces the whole Status property rather than merging keys. A null status skips the
        /// provider and returns 0, exceptions also return 0, and no event is raised.
        /// </summary>
        public async Task<long> UpdateMinionStatus(string orgId, string minionId, Dictionary<string, object>? status)
        {
            try
            {
                var timestamp = DateTime.Now;
                var changes = new Changes<MinionEntry>();
                if (status != null)
                {
                    changes.Add(minion => minion.Status, new MinionDictionaryDataProperty { Data = status, LastUpdatedTimestamp = timestamp });
                }

                var updatedChanges = 0L;
                if (changes.Any())
                {
                    changes.Add(minion => minion.LastUpdatedTimestamp, timestamp);
                    updatedChanges = await _provider.Update(minion => minion.OrgId == orgId && minion.Id == minionId, changes);
                }

                return updatedChanges;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Overload that treats a null grain value as an error rather than substituting a default.
        /// </summary>
        private async Task<object> GetMinionGrain(string orgId, string minionId, string grainKey)
        {
            var info = await GetMinionGrainHelper(orgId, minionId, grainKey);
            return info switch
            {
                null => throw new KeyNotFoundException(),
                _ => info,
            };
        }

        private async Task<object> GetMinionGrain(string orgId, string minionId, string grainKey, string defaultValue)
        {
            var info = await GetMinionGrainHelper(orgId, minionId, grainKey);
            return info switch
            {
                null => defaultValue,
                _ => info,
            };
        }

        /// <summary>
        /// Projects the single grain value. FirstOrDefault gives null when no record matches, and
        /// both overloads above treat any null as a missing grain.
        /// </summary>
        private async Task<object> GetMinionGrainHelper(string orgId, string minionId, string grainKey)
        {
            var result = await _provider.Get(
                m => m.Id == minionId && m.OrgId == orgId,
                projection: m => m.Grains.Data[grainKey]);
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Applies the state only when both stored connection timestamps are older than the
        /// incoming one, so late or out-of-order reports are dropped. For example, stored
        /// LastUpdatedTimestamp 10:00:05 and incoming 10:00:03 match nothing, return 0 and raise no
        /// event.
        /// </summary>
        public async Task<long> UpdateMinionConnectionState(string orgId, string minionId, MinionState state, DateTime lastUpdatedTimestamp, bool updatePresence)
        {
            var changes = GetMinionConnectionChanges(lastUpdatedTimestamp, state, updatePresence);
            var result = await _provider.Update(minion =>
                minion.Id == minionId &&
                minion.OrgId == orgId &&
                minion.Connected.LastUpdatedTimestamp < lastUpdatedTimestamp &&
                minion.Connected.LastPresentTimestamp < lastUpdatedTimestamp,
                changes);
            if (result != 0L)
            {
                await OnMinionUpdated(minionId, orgId, state, new List<UpdatableMinionProperty> { UpdatableMinionProperty.State });
            }
            return result;
        }

        public async Task<bool> UpdateMinionsMetadata(string orgId, string minionId, IEnumerable<string>? keywords, Dictionary<string, string>? properties, string? alias, string? workspace)
        {
            var result = await UpdateMinionsMetadataImpl(new List<string> { minionId }, keywords, properties, alias, workspace, orgId);
            // True only when exactly one record was counted as updated for this id in the
            // organization.
            return result == 1;
        }

        public async Task<IEnumerable<string>> UpdateMinionsMetadata(string orgId, IEnumerable<string> minionIds, IEnumerable<string>? keywords, Dictionary<string, string>? properties, string? alias, string? workspace)
        {
            var result = await UpdateMinionsMetadataImpl(minionIds, keywords, properties, alias, workspace, orgId);
            // If every requested id was counted, the input is returned unchanged. A repeated id
            // makes the count fall short and triggers the lookup below.
            if (result == minionIds.Count())
            {
                return minionIds;
            }
            // Otherwise, returns the ids whose stored values now equal at least one supplied
            // field. For example, ids [a, b, c] with alias "x" where only a and b exist gives a
            // count of 2, so the lookup returns a and b.
            return await _provider.Get(
                minion => minion.OrgId == orgId && minionIds.Contains(minion.Id) && (keywords != null && minion.Keywords.Equals(keywords) || properties != null && minion.Properties.Equals(properties) || alias != null && minion.Alias.Equals(alias, StringComparison.Ordinal) || workspace != null && minion.Workspace.Equals(workspace, StringComparison.Ordinal)),
                projection: minion => minion.Id);
        }

        private async Task<long> UpdateMinionsMetadataImpl(IEnumerable<string> minionIds, IEnumerable<string>? keywords, Dictionary<string, string>? properties, string? alias, string? workspace, string orgId)
        {
            // One timestamp is shared by the property timestamps and the record timestamp.
            var dateTimeNow = DateTime.Now;

            var changes = new Changes<MinionEntry>();
            if (keywords != null)
            {
                changes.Add(minion => minion.Keywords, new MinionStringListDataProperty
                {
                    Data = keywords.ToList(),
                    LastUpdatedTimestamp = dateTimeNow
                });
            }
            if (properties != null)
            {
                changes.Add(minion => minion.Properties, new MinionProperties
                {
                    Data = properties,
                    LastUpdatedTimestamp = dateTimeNow
                });
            }
            if (alias != null)
            {
                changes.Add(minion => minion.Alias, alias);
            }
            if (workspace != null)
            {
                changes.Add(minion => minion.Workspace, workspace);
            }
            // Because a non-null orgId always adds this change, the update runs even when every
            // optional argument is null. In that case it only rewrites OrgId with the same value
            // and bumps LastUpdatedTimestamp.
            if (orgId != null)
            {
                changes.Add(minion => minion.OrgId, orgId);
            }

            if (changes.Any())
            {
                changes.Add(minion => minion.LastUpdatedTimestamp, dateTimeNow);

                return await _provider.Update(minion => minion.OrgId == orgId && minionIds.Contains(minion.Id), changes);
            }

            return 0;
        }

        public async Task<IEnumerable<MinionEntry>> GetMinions(string orgId, IEnumerable<AuthPolicy> policies, string filter)
        {
            var readMetadataFilterPattern = PolicyEvaluator.GetResourcePattern(AuthorizationActions.ManagedSystem.ReadMetadata, policies);
            // Combines the organization filter with the caller's ReadMetadata pattern, so
            // unreadable minions never leave the provider.
            var lambda = PredicateBuilder.And(
                GetOrgIdFilter(orgId),
                PolicyEvaluator.ToLambda<MinionEntry>(minion => minion.Id, minion => minion.Workspace, readMetadataFilterPattern));

            if (string.IsNullOrEmpty(filter))
            {
                return await _provider.Get(lambda);
            }

            // The filter text is parsed into a predicate over MinionEntry; parse failures
            // propagate to the caller.
            var filterExpression = FilterExpressionParser.Parse<MinionEntry, bool>(filter);
            return await _provider.Get(lambda.And(filterExpression));
        }

        private static Expression<Func<MinionEntry, bool>> GetOrgIdFilter(string orgId)
        {
            return minion => minion.OrgId == orgId;
        }

        public Task<IEnumerable<string>> GetMinionIdsWithHealthyConnectionInList(string orgId, IEnumerable<string> minionIds, DateTime stamp)
        {
            // Healthy means CONNECTED or CONNECTED_REFRESH_PENDING (not REFRESH_FAILED) and last
            // seen strictly after stamp minus MinionHealthyPeriod. A minion last present exactly
            // at that boundary is excluded.
            return _provider.Get(
                minion => minion.OrgId == orgId && (minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_PENDING || minion.Connected.Data.State == MinionState.CONNECTED) && minion.Connected.LastPresentTimestamp > stamp.Subtract(MinionConnectionConstants.MinionHealthyPeriod) && minionIds.Contains(minion.Id),
                projection: minion => minion.Id);
        }

        public Task<IEnumerable<string>> GetConnectedMinionsIdsInList(string orgId, IEnumerable<string> minionIds)
        {
            // Uses the same three connected states as GetConnectedMinionsCount, limited to the
            // given ids.
            return _provider.Get(
                minion => minion.OrgId == orgId && minionIds.Contains(minion.Id) && (minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_FAILED || minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_PENDING || minion.Connected.Data.State == MinionState.CONNECTED),
                projection: minion => minion.Id);
        }

        public Task<IEnumerable<string>> GetConnectedMinionsIdsNotInList(string orgId, IEnumerable<string> minionIds)
        {
            // The complement of the id list among connected minions; an empty list returns every
            // connected minion in the organization.
            return _provider.Get(
                minion => minion.OrgId == orgId && (minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_FAILED || minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_PENDING || minion.Connected.Data.State == MinionState.CONNECTED) && !minionIds.Contains(minion.Id),
                projection: minion => minion.Id);
        }

        public Task<IEnumerable<MinionEntry>> GetAllConnectedMinions()
        {
            // Spans all organizations, with no org or policy filter.
            return _provider.Get(
                minion => minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_FAILED ||
                minion.Connected.Data.State == MinionState.CONNECTED_REFRESH_PENDING ||
                minion.Connected.Data.State == MinionState.CONNECTED);
        }

        /// <summary>
        /// Read-modify-write: loads the record, adds the group if absent, then writes the whole
        /// Groups property back. Adding a group already present still rewrites the property and
        /// both timestamps. Returns 0 when the minion does not exist.
        /// </summary>
        public async Task<long> UpdateMinionGroup(string orgId, string minionId, string groupId)
        {
            var minion = await GetMinion(orgId, minionId);
            if (minion == null)
            {
                return 0L;
            }

            var minionGroups = minion.Groups;
            if (minionGroups != null)
            {
                if (!minionGroups.Data.Contains(groupId))
                {
                    minionGroups.Data.Add(groupId);
                }
            }
            else
            {
                minionGroups = new MinionStringListDataProperty { Data = new List<string> { groupId } };
            }

            minionGroups.LastUpdatedTimestamp = DateTime.Now;
            var changes = new Changes<MinionEntry>
            {
                { m => m.Groups, minionGroups}
            };
            changes.Add(m => m.LastUpdatedTimestamp, DateTime.Now);

            return await _provider.Update(m => m.OrgId == orgId && m.Id == minionId, changes);
        }

        /// <summary>
        /// Returns 0 without writing when the minion or its Groups property is missing. Otherwise,
        /// it writes Groups back even if the group was not in the list. List.Remove drops only the
        /// first occurrence.
        /// </summary>
        public async Task<long> RemoveMinionFromGroup(string orgId, string minionId, string groupId)
        {
            var minion = await GetMinion(orgId, minionId);
            if (minion == null)
            {
                return 0L;
            }

            var minionGroups = minion.Groups;
            if (minionGroups == null)
            {
                return 0L;
            }

            if (minionGroups.Data.Contains(groupId))
            {
                minionGroups.Data.Remove(groupId);
            }

            minionGroups.LastUpdatedTimestamp = DateTime.Now;
            var changes = new Changes<MinionEntry>
            {
                { m => m.Groups, minionGroups}
            };
            changes.Add(m => m.LastUpdatedTimestamp, DateTime.Now);

            return await _provider.Update(m => m.OrgId == orgId && m.Id == minionId, changes);
        }

        public async Task RemoveAllMinionsFromGroup(string orgId, string groupId)
        {
            // Selects only records holding the group, then handles them one at a time. Each
            // RemoveMinionFromGroup call re-reads its record, so this costs one read and one
            // update per minion.
            var minions = await _provider.Get(minion => minion.OrgId == orgId && minion.Groups.Data.Contains(groupId));

            foreach (var minion in minions)
            {
                await RemoveMinionFromGroup(minion.OrgId, minion.Id, groupId);
            }
        }

        public async Task<IEnumerable<MinionOrgPair>> GetAllMinionsIdsAndOrgs()
        {
            // Loads full records for every organization and maps them in memory to id/org pairs.
            var allMinions = await _provider.GetAll();
            return allMinions.Select(minion => new MinionOrgPair { MinionId = minion.Id, OrgId = minion.OrgId });
        }

        public async Task UpdateMinionPresentTimestamp(string orgId, IEnumerable<string> minions, DateTime stamp)
        {
            // Touches only the presence timestamp; the record's LastUpdatedTimestamp stays
            // unchanged and no event is raised.
            var changes = new Changes<MinionEntry>
            {
                {minion => minion.Connected.LastPresentTimestamp, stamp},
            };
            await _provider.Update(minion => minion.OrgId == orgId && minions.Contains(minion.Id), changes);
        }

        public async Task<bool> UpdateHttpCredentialsStatus(string orgId, string minionId, HttpCredentialsStatus status)
        {
            var changes = new Changes<MinionEntry>
            {
                {minion => minion.Internals.HttpCredentialsStatus, status},
                {minion => minion.Internals.HttpCredentialsStatusUpdatedTimestamp, DateTime.Now}
            };
            // For performance reasons we only update if the status changed or the record is older than 1 minute.
            var result = await _provider.Update(
                minion => minion.OrgId == orgId && minion.Id == minionId &&
                (minion.Internals.HttpCredentialsStatus != status ||
                minion.Internals.HttpCredentialsStatusUpdatedTimestamp <= DateTime.Now.Subtract(TimeSpan.FromMinutes(1))),
                changes);

            return result > 0;
        }

        public async Task<PillarConfigurationEntry?> GetPillarConfiguration(string orgId, string minionId)
        {
            // Null when the minion does not exist or has no stored pillar configuration.
            var pillarConfigurations = await _provider.Get(
                minion => minion.OrgId == orgId && minion.Id == minionId,
                projection: minion => minion.Internals.PillarConfiguration);
            return pillarConfigurations.FirstOrDefault();
        }

        public Task SavePillarConfiguration(string orgId, string minionId, PillarConfigurationEntry pillarConfiguration)
        {
            // Replaces only Internals.PillarConfiguration; the record timestamp is not bumped and
            // the updated count is discarded.
            return _provider.Update(minion => minion.OrgId == orgId && minion.Id == minionId, new Changes<MinionEntry>
            {
                {minion => minion.Internals.PillarConfiguration, pillarConfiguration }
            });
        }

        public Task<IEnumerable<MinionOrgPair>> GetUnhealthyMinions()
        {
            // Covers every organization but only the plain CONNECTED state. Its "<= now minus
            // MinionHealthyPeriod" test is the exact complement of the strict ">" used in
            // GetMinionIdsWithHealthyConnectionInList.
            return _provider.Get(
                minion => minion.Connected.Data.State == MinionState.CONNECTED &&
                     minion.Connected.LastPresentTimestamp <= DateTime.Now.Subtract(MinionConnectionConstants.MinionHealthyPeriod),
                projection: minion => new MinionOrgPair(minion.Id, minion.OrgId));
        }
    }
}
