/*
 * Keeps one SignalR hub connection for a tenant and turns its server pushes into .NET events,
 * while tracking which server-side subscriptions the caller wants. Each pushed message type has a
 * handler, registered in the constructor, that logs the message and raises the matching event.
 * Tag, Metrix and role subscriptions are each held twice: a desired set changed by the public
 * Subscribe and Unsubscribe calls, and an active set filled only after the hub call succeeds.
 * Contract and post subscriptions keep only the desired list. EnsureConnected starts the
 * connection if needed and replays the desired state, and OnClosed empties the active sets and
 * calls EnsureConnected so that a new connection is subscribed again. The Subscribe and
 * Unsubscribe methods block until the hub answers, and they log and rethrow any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Polly;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.TerrainSync;
using TerLogger;
using TerNewtonSoftSerializer;
using TerProAdmModule.Properties;

namespace TerProAdmModule
{
	/// <summary>
	/// Callers attach to the events and then call the Subscribe methods. Those methods record the
	/// request even while offline, and EnsureConnected sends what was recorded once the connection
	/// is up.
	/// </summary>
	public class SignalRConnection : IDisposable
	{
		/// <summary>
		/// Identifies one tag subscription by tenant, project and tag. Equals here is an overload,
		/// not an override of object.Equals, so List.Contains or Remove would compare references.
		/// That is why the lists below search with Any and RemoveAll and call Equals explicitly.
		/// </summary>
		public class TagInfo
		{
			public string TenantUniqueId { get; set; }
			public string ProjectId { get; set; }
			public string TagId { get; set; }

			/// <summary>
			/// Lets foreach loops split an entry straight into its three strings, as the
			/// Reestablish and Clear methods do.
			/// </summary>
			public void Deconstruct(out string tenantUniqueId, out string projectId, out string tagId)
			{
				tenantUniqueId = TenantUniqueId;
				projectId = ProjectId;
				tagId = TagId;
			}
	
			/// <summary>
			/// Compares the three strings with ordinal, case-sensitive equality, so two entries
			/// with the same values count as one subscription.
			/// </summary>
			public bool Equals(TagInfo tag) => (TenantUniqueId == tag.TenantUniqueId) && (ProjectId == tag.ProjectId) && (TagId == tag.TagId);
		}

		/// <summary>
		/// Project-level key for Metrix, contract and post subscriptions, compared the same way as
		/// TagInfo.
		/// </summary>
		public class ProjectInfo
		{
			public string TenantUniqueId { get; set; }
			public string ProjectId { get; set; }
			
			public void Deconstruct(out string tenantUniqueId, out string projectId)
			{
				tenantUniqueId = TenantUniqueId;
				projectId = ProjectId;
			}
	
			public bool Equals(ProjectInfo project) => (TenantUniqueId == project.TenantUniqueId) && (ProjectId == project.ProjectId);
		}
		
		#region Events
		/// <summary>
		/// Raised from OnClosed, with a new empty event object, before reconnection is tried.
		/// </summary>
		public event Action<DisconnectEvent> OnDisconnect;
		public event Action<RolesAddedEvent> OnRolesAdded;
		public event Action<RolesRemovedEvent> OnRolesRemoved;
		public event Action<ContractsAddedEvent> OnContractsAdded;
		public event Action<ContractsRemovedEvent> OnContractsRemoved;
		public event Action<ContractsUpdatedEvent> OnContractsUpdated;

		public event Action<PostsAddedEvent> OnPostsAdded;
		public event Action<PostsRemovedEvent> OnPostsRemoved;
		public event Action<PostsUpdatedEvent> OnPostsUpdated;
		public event Action<MetrixFileUpdatedEvent> OnMetrixFilesUpdatedEvent;
		public event Action<FilesAddedToTagEvent> OnFilesAddedToTag;
		public event Action<FilesRemovedFromTagEvent> OnFilesRemovedFromTag;
		public event Action<FilesRenamedEvent> OnFilesRenamed;
		public event Action<FilesContentUpdatedEvent> OnFilesContentUpdated;
		public event Action<FilesLockedEvent> OnFilesLocked;
		public event Action<FilesUnlockedEvent> OnFilesUnlocked;
		public event Action<JobStatusChangedEvent> OnJobStatusChanged;
		public event Action<WorkflowStatusChangedEvent> OnWorkflowStatusChanged;
		public event Action<FileMarkedAsImportedEvent> OnFileMarkedAsImported;
		public event Action<ImportedFilesRenamedEvent> OnImportedFilesRenamed;
		public event Action<ImportedFileDeletedEvent> OnImportedFileDeleted;
		public event Action<TagDeletedEvent> OnTagDeleted;
		#endregion

		#region Properties
		/// <summary>
		/// Reads the live state of the underlying connection rather than a cached value.
		/// </summary>
		public HubConnectionState ConnectionState => m_connection.State;

		/// <summary>
		/// Full hub address including the tenant query parameter. It is built once in the
		/// constructor and logged after each successful start.
		/// </summary>
		public readonly string ApiUrl;
		public readonly string TenantUniqueId;
		#endregion

		#region Private fields
		/// <summary>
		/// Serializes StartConnection and Dispose, so a start cannot run against a connection that
		/// is being stopped and disposed.
		/// </summary>
		private object m_connectionMutex = new object();
		private HubConnection m_connection;
		/// <summary>
		/// Time of the last start that failed after all retries. Its default is the minimum
		/// DateTime, so the cooldown check passes on the first attempt, and a successful start sets
		/// it back to that value.
		/// </summary>
		private DateTime m_lastFailedConnectionAttempt;

		/// <summary>
		/// Desired tag subscriptions, changed by SubscribeToTag and UnsubscribeFromTag whether or
		/// not the connection is up. Each list object here also serves as its own lock.
		/// </summary>
		private readonly List<TagInfo> m_tagSubcriptions = new List<TagInfo>();
		/// <summary>
		/// Tags that the current connection has confirmed with the hub. The list is cleared in
		/// OnClosed and compared with the desired list to decide what to send.
		/// </summary>
		private readonly List<TagInfo> m_activeTagSubscriptions = new List<TagInfo>();
		
		/// <summary>
		/// Desired and active Metrix projects, kept the same way as the two tag lists.
		/// </summary>
		private readonly List<ProjectInfo> m_metrixSubscriptions = new List<ProjectInfo>();
		private readonly List<ProjectInfo> m_activeMetrixSubscriptions = new List<ProjectInfo>();

		/// <summary>
		/// Desired post projects only. With no active list, every entry is sent again on each
		/// EnsureConnected.
		/// </summary>
		private readonly List<ProjectInfo> m_PostSubscriptions = new List<ProjectInfo>();
		
		private readonly List<ProjectInfo> m_ContractSubscriptions = new List<ProjectInfo>();

		/// <summary>
		/// Role flags are stored as int so that Interlocked can read and write them; 1 means wanted
		/// (or active) and 0 means not.
		/// </summary>
		private int m_roleSubscription = 0;
		private int m_activeRoleSubscription = 0;
		#endregion

		/// <summary>
		/// Builds the connection, wires every push handler, and then tries one start. A failed
		/// start is swallowed, so the object is usable while offline and the next EnsureConnected
		/// retries the start.
		/// </summary>
		public SignalRConnection(string notificationsApiUrl, string tenantUniqueId, Func<string> accessTokenProvider)
		{
			// The tenant is sent as a query parameter on the hub address as well as in each hub
			// call.
			ApiUrl = notificationsApiUrl + "?tenantUniqueId=" + tenantUniqueId;
			TenantUniqueId = tenantUniqueId;

			TerLogger.Logger.Info("SignalR: Initializing");
			m_connection = new HubConnectionBuilder().WithUrl(ApiUrl, options =>
			{
				// Only WebSockets is allowed, and negotiation still runs first.
				options.Transports = HttpTransportType.WebSockets;
				options.SkipNegotiation = false;
				// The client calls this provider when it needs a token, so each start can pick up
				// a refreshed token without rebuilding the connection.
				options.AccessTokenProvider = () => Task.FromResult(accessTokenProvider());
			}).Build();

			// Closed drives the reconnect logic in OnClosed; the two reconnecting handlers only
			// log.
			m_connection.Closed += OnClosed;
			m_connection.Reconnected += OnReconnected;
			m_connection.Reconnecting += OnReconnecting;
			
			// Setup event handling
			
			m_connection.On<RolesAddedEvent>(nameof(RolesAddedEvent), arg =>
			{
				// Each handler is registered under the event type's name, so the method name the
				// server sends must match the C# type name. The handler logs first and then raises
				// the event. An exception from a subscriber is logged here instead of leaving the
				// handler, and any later subscribers of the same event are not called for that
				// message.
				LogSignalREvent("SignalR: Roles added", arg);
				try { OnRolesAdded?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Roles added", ex); }
			});
			m_connection.On<RolesRemovedEvent>(nameof(RolesRemovedEvent), arg =>
			{
				LogSignalREvent("SignalR: Roles removed", arg);
				try { OnRolesRemoved?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Roles removed", ex); }
			});
			
			m_connection.On<ContractsAddedEvent>(nameof(ContractsAddedEvent), arg =>
			{
				LogSignalREvent("SignalR: Contracts added", arg);
				try { OnContractsAdded?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Contracts added", ex); }
			});
			m_connection.On<ContractsRemovedEvent>(nameof(ContractsRemovedEvent), arg =>
			{
				LogSignalREvent("SignalR: Contracts removed", arg);
				try { OnContractsRemoved?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Contracts removed", ex); }
			});
			m_connection.On<ContractsUpdatedEvent>(nameof(ContractsUpdatedEvent), arg =>
			{
				LogSignalREvent("SignalR: Contracts updated", arg);
				try { OnContractsUpdated?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Contracts updated", ex); }
			});

			m_connection.On<PostsAddedEvent>(nameof(PostsAddedEvent), arg =>
			{
				LogSignalREvent("SignalR: Posts added", arg);
				try { OnPostsAdded?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Posts added", ex); }
			});
			m_connection.On<PostsRemovedEvent>(nameof(PostsRemovedEvent), arg =>
			{
				LogSignalREvent("SignalR: Posts removed", arg);
				try { OnPostsRemoved?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Posts removed", ex); }
			});
			m_connection.On<PostsUpdatedEvent>(nameof(PostsUpdatedEvent), arg =>
			{
				LogSignalREvent("SignalR: Posts updated", arg);
				try { OnPostsUpdated?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Posts updated", ex); }
			});

			m_connection.On<MetrixFileUpdatedEvent>(nameof(MetrixFileUpdatedEvent), arg =>
			{
				LogSignalREvent("SignalR: MetrixFileUpdated", arg);
				try { OnMetrixFilesUpdatedEvent?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: MetrixFileUpdated", ex); }
			});

			m_connection.On<FilesAddedToTagEvent>(nameof(FilesAddedToTagEvent), arg =>
			{
				LogSignalREvent("SignalR: Files added to tag", arg);
				try { OnFilesAddedToTag?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files added to tag", ex); }
			});
			m_connection.On<FilesRemovedFromTagEvent>(nameof(FilesRemovedFromTagEvent), arg =>
			{
				LogSignalREvent("SignalR: Files removed from tag", arg);
				try { OnFilesRemovedFromTag?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files removed from tag", ex); }
			});
			m_connection.On<FilesRenamedEvent>(nameof(FilesRenamedEvent), arg =>
			{
				LogSignalREvent("SignalR: Files renamed in tag", arg);
				try { OnFilesRenamed?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files renamed in tag", ex); }
			});
			m_connection.On<FilesContentUpdatedEvent>(nameof(FilesContentUpdatedEvent), arg =>
			{
				LogSignalREvent("SignalR: Files updated in tag", arg);
				try { OnFilesContentUpdated?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files updated in tag", ex); }
			});
			m_connection.On<FilesLockedEvent>(nameof(FilesLockedEvent), arg =>
			{
				LogSignalREvent("SignalR: Files locked in tag", arg);
				try { OnFilesLocked?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files locked in tag", ex); }
			});
			m_connection.On<FilesUnlockedEvent>(nameof(FilesUnlockedEvent), arg =>
			{
				LogSignalREvent("SignalR: Files unlocked in tag", arg);
				try { OnFilesUnlocked?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Files unlocked in tag", ex); }
			});
			m_connection.On<JobStatusChangedEvent>(nameof(JobStatusChangedEvent), arg =>
			{
				LogSignalREvent("SignalR: Job status changed", arg);
				try { OnJobStatusChanged?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Job status changed", ex); }
			});
			m_connection.On<WorkflowStatusChangedEvent>(nameof(WorkflowStatusChangedEvent), arg =>
			{
				LogSignalREvent("SignalR: Workflow status changed", arg);
				try { OnWorkflowStatusChanged?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Workflow status changed", ex); }
			});
			m_connection.On<FileMarkedAsImportedEvent>(nameof(FileMarkedAsImportedEvent), arg =>
			{
				LogSignalREvent("SignalR: File marked as imported", arg);
				try { OnFileMarkedAsImported?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: File marked as imported", ex); }
			});
			m_connection.On<ImportedFilesRenamedEvent>(nameof(ImportedFilesRenamedEvent), arg =>
			{
				LogSignalREvent("SignalR: Imported files renamed", arg);
				try { OnImportedFilesRenamed?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Imported files renamed", ex); }
			});
			m_connection.On<ImportedFileDeletedEvent>(nameof(ImportedFileDeletedEvent), arg =>
			{
				LogSignalREvent("SignalR: Imported file deleted", arg);
				try { OnImportedFileDeleted?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Imported file deleted", ex); }
			});
			m_connection.On<TagDeletedEvent>(nameof(TagDeletedEvent), arg =>
			{
				LogSignalREvent("SignalR: Tag deleted", arg);
				try { OnTagDeleted?.Invoke(arg); } catch (Exception ex) { TerLogger.Logger.Error("SignalR: Tag deleted", ex); }
			});

			// StartConnection has already logged the failure, and ignoring it here means a network
			// problem cannot make construction fail.
			try
			{
				StartConnection();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only logs. These handlers fire only when the client reconnects by itself, and no
		/// subscriptions are replayed from here.
		/// </summary>
		private Task OnReconnected(string arg)
		{
			return Task.Run(() =>
			{
				TerLogger.Logger.Info($"SignalR: Reconnected: {arg}");
			});
		}
		private Task OnReconnecting(Exception ex)
		{
			return Task.Run(() =>
			{
				TerLogger.Logger.Warn($"SignalR: Reconnecting: ", ex);
			});
		}
		
		/// <summary>
		/// Public entry point for callers and for OnClosed: start the connection first, then replay
		/// subscriptions in a fixed order. One try covers every step, so if the start throws, or
		/// one replay still fails after its retries, the later replays are skipped until the next
		/// call. When the cooldown skips the start, the Subscribe methods only record, because each
		/// of them checks the connection state.
		/// </summary>
		public void EnsureConnected()
		{
			try
			{
				StartConnection();

				ReestablishTagSubscriptions();
				ReestablishMetrixSubscriptions();
				ReestablishContractSubscriptions();
				ReestablishPostSubscriptions();
				ReeStablishRoleSubscription();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Starts the connection when it is not connected and the cooldown since the last failed
		/// start has passed; otherwise it returns without doing anything. Example: with a 30 second
		/// cooldown setting and a failure at t=100s, a call at t=110s does nothing, and a call at
		/// t=131s tries again.
		/// </summary>
		private void StartConnection()
		{
			DateTime connectFailureTime = DateTime.UtcNow;
			try
			{
				lock (m_connectionMutex)
				{
					if (m_connection.State != HubConnectionState.Connected && (connectFailureTime - m_lastFailedConnectionAttempt) > Settings.Default.reconnectSignalRCooldown)
					{
						// The Polly pipeline runs on the thread pool while the caller blocks on
						// Wait and holds the lock. With 2 retries there are up to 3 StartAsync
						// attempts, with waits of 1 second and then 2 seconds between them. If all
						// three fail, Wait throws an AggregateException, which the catch below
						// logs and rethrows.
						Task.Run(async () =>
						{
							// Polly passes this callback the exception and the delay before the
							// next attempt, so the logged retry value is that delay: 1 second,
							// then 2.
							await Policy
								.Handle<Exception>()
								.WaitAndRetryAsync(2,
									retry => TimeSpan.FromSeconds(retry),
									(ex, retryCount) => TerLogger.Logger.Warn($"SignalR: Connection failed (Polly retry:{retryCount}): {ex.GetType().Name}: {ex.Message}"))
								.ExecuteAsync(async () =>
								{
									await m_connection.StartAsync();
								});
						}).Wait();
						// A success clears the failure time, so a later disconnect can retry at
						// once.
						m_lastFailedConnectionAttempt = new DateTime();
						TerLogger.Logger.Info($"SignalR: Connected. ApiUrl: {ApiUrl}, ConnectionId: {m_connection.ConnectionId}");
					}
				}
			}
			catch (Exception ex)
			{
				// Recording the failure starts the cooldown. The time used is the one taken on
				// entry, before the lock and the retries.
				m_lastFailedConnectionAttempt = connectFailureTime;
				TerLogger.Logger.Error($"SignalR: Connection failed: {ex.GetType().Name}: {ex.Message}");
				// Rethrow, so the caller get notified about the problem
				throw;
			}
		}

		/// <summary>
		/// Sends every recorded contract project to the hub. The whole loop is retried up to twice,
		/// 1 and then 2 seconds apart, and a retry resends entries that already succeeded.
		/// </summary>
		private void ReestablishContractSubscriptions()
		{
			Policy
				.Handle<Exception>()
				.WaitAndRetry(2,
					retry => TimeSpan.FromSeconds(retry))
				.Execute(() =>
				{
					List<ProjectInfo> contractSubscriptions = GetContractSubscriptions();
					foreach (var (tenantUniqueId, projectId) in contractSubscriptions)
					{
						SubscribeToContract(tenantUniqueId, projectId);
					}
				});
		}

		/// <summary>
		/// Same replay for posts, with the same retry behaviour.
		/// </summary>
		private void ReestablishPostSubscriptions()
		{
			Policy
				.Handle<Exception>()
				.WaitAndRetry(2,
					retry => TimeSpan.FromSeconds(retry))
				.Execute(() =>
				{
					List<ProjectInfo> postSubscriptions = GetPostSubscriptions();
					foreach (var (tenantUniqueId, projectId) in postSubscriptions)
					{
						SubscribeToPost(tenantUniqueId, projectId);
					}
				});
		}

		/// <summary>
		/// Brings the server in line with the desired tag list. Tags wanted but not active are
		/// subscribed, and tags active but no longer wanted are unsubscribed. Example: desired {A,
		/// B} and active {B, C} subscribe A, unsubscribe C and leave B alone. A retry takes fresh
		/// copies of both lists, so entries already handled are skipped.
		/// </summary>
		private void ReestablishTagSubscriptions()
		{
			Policy
				.Handle<Exception>()
				.WaitAndRetry(2,
					retry => TimeSpan.FromSeconds(retry))
				.Execute(() =>
				{
					List<TagInfo> tagSubcriptions = GetTagSubscriptions();
					List<TagInfo> activeTagSubscriptions = GetActiveTagSubscriptions();

					foreach (var (tenantUniqueId, projectId, tagId) in tagSubcriptions.Where(tag => !activeTagSubscriptions.Any(activeTag => activeTag.Equals(tag))))
					{
						// signalR subscribe if we have a not yet subscribed tag
						SubscribeToTag(tenantUniqueId, projectId, tagId);
					}
					// UnsubscribeFromTag also removes the tag from the desired list, which changes
					// nothing here because the tag is already absent from it.
					foreach (var (tenantUniqueId, projectId, tagId) in activeTagSubscriptions.Where(activeTag => !tagSubcriptions.Any(tag => tag.Equals(activeTag))))
					{
						// signalR unsubscribe if we have an extra subscribed tag
						UnsubscribeFromTag(tenantUniqueId, projectId, tagId);
					}
				});
		}

		/// <summary>
		/// Same two-way sync as for tags, applied to Metrix projects.
		/// </summary>
		private void ReestablishMetrixSubscriptions()
		{
			Policy
				.Handle<Exception>()
				.WaitAndRetry(2,
					retry => TimeSpan.FromSeconds(retry))
				.Execute(() =>
				{
					List<ProjectInfo> metrixSubscriptions = GetMetrixSubscriptions();
					List<ProjectInfo> activeMetrixSubscriptions = GetActiveMetrixSubscriptions();

					foreach (var (tenantUniqueId, projectId) in metrixSubscriptions.Where(project => !activeMetrixSubscriptions.Any(activeProject => activeProject.Equals(project))))
					{
						SubscribeToMetrix(tenantUniqueId, projectId);
					}
					foreach (var (tenantUniqueId, projectId) in activeMetrixSubscriptions.Where(activeProject => !metrixSubscriptions.Any(project => project.Equals(activeProject))))
					{
						UnsubscribeFromMetrix(tenantUniqueId, projectId);
					}
				});
		}

		/// <summary>
		/// Same sync for the single role flag: subscribe when wanted but not active, unsubscribe
		/// when active but no longer wanted, and do nothing when the two agree.
		/// </summary>
		private void ReeStablishRoleSubscription()
		{
			Policy
				.Handle<Exception>()
				.WaitAndRetry(2,
					retry => TimeSpan.FromSeconds(retry))
				.Execute(() =>
				{
					bool roleSubscription = HasRoleSubscription();
					bool activeRoleSubscription = HasActiveRoleSubscription();

					// signalR subscribe if we have a not yet subscribed project role
					if (roleSubscription && !activeRoleSubscription)
					{
						SubscribeToRoles();
					}
					// signalR unsubscribe if we have an extra subscribed project role
					if (!roleSubscription && activeRoleSubscription)
					{
						UnsubscribeFromRoles();
					}
				});
		}
		
		#region Role subscription
		public bool HasRoleSubscription()
		{
			// CompareExchange with 0 and 0 writes 0 only when the value is already 0, so it never
			// changes the flag and works as an atomic read.
			return Interlocked.CompareExchange(ref m_roleSubscription, 0, 0) != 0;
		}
		public bool HasActiveRoleSubscription()
		{
			return Interlocked.CompareExchange(ref m_activeRoleSubscription, 0, 0) != 0;
		}
		#endregion
		
		#region Tag subscription
		/// <summary>
		/// Returns a copy taken under the lock, so callers can iterate it while other threads add
		/// or remove entries.
		/// </summary>
		public List<TagInfo> GetTagSubscriptions()
		{
			lock (m_tagSubcriptions)
			{
				return new List<TagInfo>(m_tagSubcriptions);
			}
		}
		public List<TagInfo> GetActiveTagSubscriptions()
		{
			lock (m_activeTagSubscriptions)
			{
				return new List<TagInfo>(m_activeTagSubscriptions);
			}
		}
		
		/// <summary>
		/// Adds the tag only if no equal entry exists, so repeated subscribe calls keep a single
		/// entry.
		/// </summary>
		private void AddTagSubcription(string tenantUniqueId, string projectId, string tagId)
		{
			lock (m_tagSubcriptions)
			{
				var tag = new TagInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId, TagId = tagId };
				if (!m_tagSubcriptions.Any(tagIter => tagIter.Equals(tag)))
				{
					m_tagSubcriptions.Add(tag);
				}
			}
		}
		/// <summary>
		/// Removes every equal entry; removing a tag that is not listed does nothing.
		/// </summary>
		private void RemoveTagSubcription(string tenantUniqueId, string projectId, string tagId)
		{
			lock (m_tagSubcriptions)
			{
				var tag = new TagInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId, TagId = tagId };
				m_tagSubcriptions.RemoveAll(tagIter => tagIter.Equals(tag));
			}
		}
		private void AddActiveTagSubcription(string tenantUniqueId, string projectId, string tagId)
		{
			lock (m_activeTagSubscriptions)
			{
				var tag = new TagInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId, TagId = tagId };
				if (!m_activeTagSubscriptions.Any(tagIter => tagIter.Equals(tag)))
				{
					m_activeTagSubscriptions.Add(tag);
				}
			}
		}
		private void RemoveActiveTagSubcription(string tenantUniqueId, string projectId, string tagId)
		{
			lock (m_activeTagSubscriptions)
			{
				var tag = new TagInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId, TagId = tagId };
				m_activeTagSubscriptions.RemoveAll(tagIter => tagIter.Equals(tag));
			}
		}
		
		/// <summary>
		/// Called when the connection closes, because a new connection starts with nothing
		/// confirmed.
		/// </summary>
		private void ClearActiveTagSubcriptions()
		{
			lock (m_activeTagSubscriptions)
			{
				m_activeTagSubscriptions.Clear();
			}
		}
		/// <summary>
		/// Unsubscribes every desired tag and ignores failures per tag, so one error does not stop
		/// the rest. Each desired entry is removed even when the hub call fails or the connection
		/// is down. The active entry remains until a successful call or the next close.
		/// </summary>
		public void ClearTagSubscriptions()
		{
			foreach (var (tenantUniqueId, projectId, tagId) in GetTagSubscriptions())
			{
				try
				{
					UnsubscribeFromTag(tenantUniqueId, projectId, tagId);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Records the tag as desired before anything else, so it stays desired even if the hub
		/// call fails and EnsureConnected will try it again. The hub is called only when connected,
		/// and the tag is marked active only after the call returns. Tags in the global project use
		/// a hub method that takes no project id.
		/// </summary>
		public void SubscribeToTag(string tenantUniqueId, string projectId, string tagId)
		{
			try
			{
				AddTagSubcription(tenantUniqueId, projectId, tagId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					if (projectId == BaseApi.GlobalProjectId)
					{
						// Task.Run keeps the async call off the caller's synchronization context,
						// so the blocking Wait does not deadlock on a UI thread. Hub errors
						// surface from Wait wrapped in an AggregateException.
						Task.Run(() => m_connection.InvokeAsync("SubscribeToGlobalTag", tenantUniqueId, tagId)).Wait();
					}
					else
					{
						Task.Run(() => m_connection.InvokeAsync("SubscribeToTag", tenantUniqueId, projectId, tagId)).Wait();
					}
					AddActiveTagSubcription(tenantUniqueId, projectId, tagId);
					TerLogger.Logger.Info($"SignalR: Subscribed to tag. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}, TagId:{tagId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToTag error: ", ex);
				throw;
			}
		}
		/// <summary>
		/// Mirror of SubscribeToTag: the desired entry goes first and the active entry only after
		/// the hub confirms. A failed call therefore leaves the tag active but not desired, and the
		/// next sync sends the unsubscribe again.
		/// </summary>
		public void UnsubscribeFromTag(string tenantUniqueId, string projectId, string tagId)
		{
			try
			{
				RemoveTagSubcription(tenantUniqueId, projectId, tagId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					if (projectId == BaseApi.GlobalProjectId)
					{
						Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromGlobalTag", tenantUniqueId, tagId)).Wait();
					}
					else
					{
						Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromTag", tenantUniqueId, projectId, tagId)).Wait();
					}
					RemoveActiveTagSubcription(tenantUniqueId, projectId, tagId);
					TerLogger.Logger.Info($"SignalR: Unsubscribed from tag. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}, TagId:{tagId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: UnsubscribeFromTag error: ", ex);
				throw;
			}
		}
		#endregion

		#region Metrix subscription
		public List<ProjectInfo> GetMetrixSubscriptions()
		{
			lock (m_metrixSubscriptions)
			{
				return new List<ProjectInfo>(m_metrixSubscriptions);
			}
		}
		public List<ProjectInfo> GetActiveMetrixSubscriptions()
		{
			lock (m_activeMetrixSubscriptions)
			{
				return new List<ProjectInfo>(m_activeMetrixSubscriptions);
			}
		}
		
		private void AddMetrixSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_metrixSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				if (!m_metrixSubscriptions.Any(projectIter => projectIter.Equals(project)))
				{
					m_metrixSubscriptions.Add(project);
				}
			}
		}
		private void RemoveMetrixSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_metrixSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				m_metrixSubscriptions.RemoveAll(projectIter => projectIter.Equals(project));
			}
		}
		private void AddActiveMetrixSubscriptions(string tenantUniqueId, string projectId)
		{
			lock (m_activeMetrixSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				if (!m_activeMetrixSubscriptions.Any(projectIter => projectIter.Equals(project)))
				{
					m_activeMetrixSubscriptions.Add(project);
				}
			}
		}
		private void RemoveActiveMetrixSubscriptions(string tenantUniqueId, string projectId)
		{
			lock (m_activeMetrixSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				m_activeMetrixSubscriptions.RemoveAll(projectIter => projectIter.Equals(project));
			}
		}
		
		private void ClearActiveMetrixSubscriptions()
		{
			lock (m_activeMetrixSubscriptions)
			{
				m_activeMetrixSubscriptions.Clear();
			}
		}
		/// <summary>
		/// Same as ClearTagSubscriptions, applied to Metrix projects.
		/// </summary>
		public void ClearMetrixSubscriptions()
		{
			foreach (var (tenantUniqueId, projectId) in GetMetrixSubscriptions())
			{
				try
				{
					UnsubscribeFromMetrix(tenantUniqueId, projectId);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Same order as SubscribeToTag: desired first, hub call only when connected, active after
		/// success.
		/// </summary>
		public void SubscribeToMetrix(string tenantUniqueId, string projectId)
		{
			try
			{
				AddMetrixSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToMetrix", tenantUniqueId, projectId)).Wait();
					AddActiveMetrixSubscriptions(tenantUniqueId, projectId);
					TerLogger.Logger.Info($"SignalR: Subscribed to metrix. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToMetrix error: ", ex);
				throw;
			}
		}
		public void UnsubscribeFromMetrix(string tenantUniqueId, string projectId)
		{
			try
			{
				RemoveMetrixSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromMetrix", tenantUniqueId, projectId)).Wait();
					RemoveActiveMetrixSubscriptions(tenantUniqueId, projectId);
					TerLogger.Logger.Info($"SignalR: Unsubscribed from metrix. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: UnsubscribeFromMetrix error: ", ex);
				throw;
			}
		}
		#endregion

		#region Job and Workflow subscription
		/// <summary>
		/// There is no connection state check here, and any error from the hub call is logged and
		/// rethrown to the caller.
		/// </summary>
		public void SubscribeToJob(string tenantUniqueId, string projectId, string jobId)
		{
			try
			{
				//We don't save the job subscription in returning we will always need to resubscribe to jobs
				
				if (projectId == BaseApi.GlobalProjectId)
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToGlobalJob", tenantUniqueId, jobId)).Wait();
				}
				else
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToJob", tenantUniqueId, projectId, jobId)).Wait();
				}
				TerLogger.Logger.Info($"SignalR: Subscribed to job. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}, JobId:{jobId}");
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToJob error: ", ex);
				throw;
			}
		}
		/// <summary>
		/// For a global-project workflow, the NotImplementedException is thrown inside the try, so
		/// it is logged and rethrown like a hub error.
		/// </summary>
		public void SubscribeToWorkFlow(string tenantUniqueId, string projectId, string workFlowId)
		{
			try
			{
				//We don't save the workflow subscription in returning we will always need to resubscribe to workflow
				
				if (projectId == BaseApi.GlobalProjectId)
				{
					//No global workflow method
					throw new NotImplementedException("No global method to subscribe to");
				}
				else
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToWorkFlow", tenantUniqueId, projectId, workFlowId)).Wait();
				}
				TerLogger.Logger.Info($"SignalR: Subscribed to workflow. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}, WorkFlowId:{workFlowId}");
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToWorkFlow error: ", ex);
				throw;
			}
		}
		#endregion
		
		/// <summary>
		/// Runs on the thread pool when the connection closes. Clearing the active tag, Metrix and
		/// role state first makes the following EnsureConnected see every desired entry as missing
		/// and send it again. OnDisconnect is raised before reconnection is tried. If the cooldown
		/// blocks the start, the replay only records entries until a later EnsureConnected
		/// succeeds.
		/// </summary>
		private Task OnClosed(Exception ex)
		{
			return Task.Run(() =>
			{
				TerLogger.Logger.Warn($"SignalR: Closed: ", ex);
				ClearActiveTagSubcriptions();
				ClearActiveMetrixSubscriptions();
				RemoveActiveRoleSubscription();
				
				// Trigger OnDisconnect event
				OnDisconnect?.Invoke(new DisconnectEvent());
				
				// Try to reconnect and reestablish subscriptions
				EnsureConnected();
			});
		}

		#region Contract subscription
		public List<ProjectInfo> GetContractSubscriptions()
		{
			lock (m_ContractSubscriptions)
			{
				return new List<ProjectInfo>(m_ContractSubscriptions);
			}
		}
		
		public List<ProjectInfo> GetPostSubscriptions()
		{
			lock (m_PostSubscriptions)
			{
				return new List<ProjectInfo>(m_PostSubscriptions);
			}
		}

		/// <summary>
		/// Adds the project only if no equal project is listed; the post method below removes
		/// duplicates the same way.
		/// </summary>
		private void AddContractSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_ContractSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId};
				if (!m_ContractSubscriptions.Any(projectIter => projectIter.Equals(project)))
				{
					m_ContractSubscriptions.Add(project);
				}
			}
		}

		private void AddPostSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_PostSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId};
				if (!m_PostSubscriptions.Any(projectIter => projectIter.Equals(project)))
				{
					m_PostSubscriptions.Add(project);
				}
			}
		}
		
		private void RemoveContractSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_ContractSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				m_ContractSubscriptions.RemoveAll(projectIter => projectIter.Equals(project));
			}
		}
		
		private void RemovePostSubscription(string tenantUniqueId, string projectId)
		{
			lock (m_PostSubscriptions)
			{
				var project = new  ProjectInfo() { TenantUniqueId = tenantUniqueId, ProjectId = projectId };
				m_PostSubscriptions.RemoveAll(projectIter => projectIter.Equals(project));
			}
		}
		
		/// <summary>
		/// Unsubscribes every recorded contract project and ignores errors per entry. Each entry
		/// leaves the list even if its hub call fails.
		/// </summary>
		public void ClearContractSubscriptions()
		{
			foreach (var (tenantUniqueId, projectId) in GetContractSubscriptions())
			{
				try
				{
					UnsubscribeFromContract(tenantUniqueId, projectId);
				}
				catch
				{
				}
			}
		}
		
		public void ClearPostSubscriptions()
		{
			foreach (var (tenantUniqueId, projectId) in GetPostSubscriptions())
			{
				try
				{
					UnsubscribeFromPost(tenantUniqueId, projectId);
				}
				catch
				{
				}
			}
		}
		#endregion

		#region Role subscription
		/// <summary>
		/// Marks roles as wanted. Exchange makes the write visible to the Interlocked reads on
		/// other threads.
		/// </summary>
		private void AddRoleSubscription()
		{
			Interlocked.Exchange(ref m_roleSubscription, 1);
		}
		private void RemoveRoleSubscription()
		{
			Interlocked.Exchange(ref m_roleSubscription, 0);
		}
		
		private void AddActiveRoleSubscription()
		{
			Interlocked.Exchange(ref m_activeRoleSubscription, 1);
		}
		private void RemoveActiveRoleSubscription()
		{
			Interlocked.Exchange(ref m_activeRoleSubscription, 0);
		}
		
		/// <summary>
		/// Uses the tenant given to the constructor, not a parameter. The wanted flag is set before
		/// the hub call, and the active flag only after the call returns.
		/// </summary>
		public void SubscribeToRoles()
		{
			try
			{
				AddRoleSubscription();
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToRoles", TenantUniqueId)).Wait();
					AddActiveRoleSubscription();
					TerLogger.Logger.Info($"SignalR: Subscribed to roles. TenantUniqueId:{TenantUniqueId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToRoles error: ", ex);
				throw;
			}
		}
		/// <summary>
		/// Clears the wanted flag first. If the hub call fails, the active flag stays set, so the
		/// next EnsureConnected tries the unsubscribe again.
		/// </summary>
		public void UnsubscribeFromRoles()
		{
			try
			{
				RemoveRoleSubscription();
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromRoles", TenantUniqueId)).Wait();
					RemoveActiveRoleSubscription();
					TerLogger.Logger.Info($"SignalR: Unsubscribed from roles. TenantUniqueId:{TenantUniqueId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: UnsubscribeFromRoles error: ", ex);
				throw;
			}
		}
		#endregion
		#region Contract subscription
		public void SubscribeToContract(string tenantUniqueId, string projectId)
		{
			try
			{
				// Contract subscriptions keep only a desired list, with no active counterpart;
				// EnsureConnected sends them all again.
				AddContractSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToContracts", tenantUniqueId, projectId)).Wait();
					TerLogger.Logger.Info($"SignalR: Subscribed to contracts. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToContract error: ", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Same as SubscribeToContract, for posts: recorded first, sent only when connected, with
		/// no active record.
		/// </summary>
		public void SubscribeToPost(string tenantUniqueId, string projectId)
		{
			try
			{
				AddPostSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("SubscribeToPosts", tenantUniqueId, projectId)).Wait();
					TerLogger.Logger.Info($"SignalR: Subscribed to posts. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: SubscribeToPost error: ", ex);
				throw;
			}
		}
		/// <summary>
		/// Removes the project from the list before the hub call, so EnsureConnected does not retry
		/// a failed unsubscribe.
		/// </summary>
		public void UnsubscribeFromContract(string tenantUniqueId, string projectId)
		{
			try
			{
				RemoveContractSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromContracts", tenantUniqueId, projectId)).Wait();
					TerLogger.Logger.Info($"SignalR: Unsubscribed from contract. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: UnsubscribeFromContract error: ", ex);
				throw;
			}
		}
		public void UnsubscribeFromPost(string tenantUniqueId, string projectId)
		{
			try
			{
				RemovePostSubscription(tenantUniqueId, projectId);
				if (m_connection.State == HubConnectionState.Connected)
				{
					Task.Run(() => m_connection.InvokeAsync("UnsubscribeFromPosts", tenantUniqueId, projectId)).Wait();
					TerLogger.Logger.Info($"SignalR: Unsubscribed from post. TenantUniqueId:{tenantUniqueId}, ProjectId:{projectId}");
				}
			}
			catch (Exception ex)
			{
				TerLogger.Logger.Error($"SignalR: UnsubscribeFromPost error: ", ex);
				throw;
			}
		}
		#endregion
		
		/// <summary>
		/// Always logs the message at Info level and appends the payload as JSON only when debug
		/// logging is on, so the payload is serialized only in that case.
		/// </summary>
		private void LogSignalREvent(string msg, object data)
		{
			string msgData = msg;
			if (TerLogger.Logger.IsDebugEnabled)
				msgData += ": " + NewtonsoftJsonSerializer.Default.Serialize(data);
			
			TerLogger.Logger.Info(msgData);
		}
		
		/// <summary>
		/// Holds the connection lock so it cannot overlap a StartConnection. Detaching the handlers
		/// before StopAsync keeps the resulting close from running OnClosed and reconnecting.
		/// Setting the field to null makes a second Dispose do nothing.
		/// </summary>
		public void Dispose()
		{
			lock (m_connectionMutex)
			{
				if (m_connection != null)
				{
					m_connection.Closed -= OnClosed;
					m_connection.Reconnected -= OnReconnected;
					m_connection.Reconnecting -= OnReconnecting;
					
					Task.Run(() => m_connection.StopAsync()).Wait();
					Task.Run(() => m_connection.DisposeAsync()).Wait();
					m_connection = null;
					TerLogger.Logger.Info($"SignalR: Disposed");
				}
			}
		}
	}
}
