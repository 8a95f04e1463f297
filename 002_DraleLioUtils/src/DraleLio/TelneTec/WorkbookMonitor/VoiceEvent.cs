/*
 * Maps spoken phrases to workbook schedules using System.Speech. SetShortcuts normalizes each
 * schedule's VoiceShortcut, reads an optional bracketed confidence and decoy list, and groups
 * schedules by phrase. It then reconciles loaded grammars against the previous set: grammars for
 * dropped phrases or changed decoys are unloaded, and new ones are loaded. Each phrase grammar's
 * handler filters out decoys and low-confidence results, then SpeechRecognized hands the matching
 * schedules to the stored starter callback on a pool thread. The engine lives in static fields
 * shared by the caller, a delayed start retry, and a background thread started once by Init that
 * periodically clears the engine and replays the last SetShortcuts arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.TelneTec.WorkbookMonitor {
	public class VoiceEvent {
		#region Private/Internal Fields

		private const string LoggerChannel = "workbookmonitor";

		static ILogger _logger;
		/// <summary>
		/// Keys are the text before any '['. The map is replaced as a whole rather than edited,
		/// because recognition handlers read it from other threads.
		/// </summary>
		static Dictionary<string, List<WorkbookSchedule>> _schedulesByShortcut = new Dictionary<string, List<WorkbookSchedule>>();
		static ConcurrentDictionary<string, Grammar> _grammarByPhrase = new ConcurrentDictionary<string, Grammar>();

		/// <summary>
		/// Holds each phrase's decoys joined with '^'. The next SetShortcuts call compares against
		/// it to see whether a phrase's decoy list changed.
		/// </summary>
		static ConcurrentDictionary<string, string> _decoysByPhrase = new ConcurrentDictionary<string, string>();

		static Action<List<WorkbookSchedule>, bool> _wbCheckerStarter;
		static SpeechRecognitionEngine _speechRecognitionEngine;
		/// <summary>
		/// Set when engine creation fails, so the reset thread keeps retrying even though no engine
		/// exists.
		/// </summary>
		static bool _newSreError;
		/// <summary>
		/// The unfiltered list exactly as last passed in, which the reset thread replays.
		/// </summary>
		static List<WorkbookSchedule> _schedules;
		private static readonly object _initLock = new object();

		internal static bool IsInitialized { get; private set; }

		#endregion Private/Internal Fields

		#region Public Methods and Operators

		// The caller's thread, the reset thread and a start retry share the engine, so these run one at a time.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void SetShortcuts(List<WorkbookSchedule> schedules, Action<List<WorkbookSchedule>, bool> wbCheckerStarter) {
			try {
				_logger = _logger ?? Logger.GetLogger(LoggerChannel);
			} catch { }

			// Stored before filtering so a replay sees every schedule again.
			_schedules = schedules;
			_wbCheckerStarter = wbCheckerStarter;
			schedules = schedules?.Where(s => s.VoiceShortcut.IsNotWhite())?.ToList();
			if (schedules == null || schedules.Count == 0) {
				ClearEngine();
				return;
			}

			bool newEngine = _speechRecognitionEngine == null;
			if (newEngine) {
				try {
					_newSreError = false;
					_speechRecognitionEngine = new SpeechRecognitionEngine();
					_speechRecognitionEngine.SetInputToDefaultAudioDevice();
				} catch (Exception ex) {
					_newSreError = true;
					ClearEngine();
					if (ex?.Message?.ToLower()?.Contains("cannot find the requested data item") == true) {
						ex = new Exception("No audio input device found");
					}

					_logger.LogError("Problem setting new SpeechRecognitionEngine", ex);
					return;
				}
			}

			var speechConfidenceByVs = new Dictionary<string, double>(schedules.Count);
			var decoysByVs = new Dictionary<string, string[]>(schedules.Count);
			List<WorkbookSchedule> toRemove = null;
			foreach (var sched in schedules) {
				// Rewrites the schedule in place, so "sales_report[85, SALES RECORD]" becomes
				// "SALES REPORT[85, SALES RECORD]". Because parentheses turn into spaces, only
				// square brackets can carry options.
				sched.VoiceShortcut = sched.VoiceShortcut.Replace("-", " ").Replace("_", " ").Replace("(", " ").Replace(")", " ").Trim().ToUpper();
				if (!sched.VoiceShortcut.EndsWith("]") || !sched.VoiceShortcut.Contains("[")) {
					// Without a trailing bracket group, the whole shortcut is the phrase and its
					// threshold is 0.8.
					speechConfidenceByVs[sched.VoiceShortcut] = .8;
					continue;
				}

				// The options stay on the schedule, so the periodic reset reads them again; the
				// phrase before them is the key.
				var parts = sched.VoiceShortcut.Split(new char[] { '[' });
				var phrase = parts[0].TrimEnd();
				if (phrase.IsNullOrWhitespace()) {
					// A bracket group with no phrase before it drops the schedule from voice
					// handling entirely.
					sched.VoiceShortcut = null;

					(toRemove ?? (toRemove = new List<WorkbookSchedule>())).Add(sched);

					continue;
				}

				var others = parts[1].SplitOnUnescaped(",");
				var parsedConfidence = .8;

				// The first item counts as a confidence only if it parses to a value in (0, 100].
				// For example, "85%" gives 0.85, "0.9" stays 0.9, and "1" gives 1.0. A value such
				// as 0.001 rounds to 0 and falls back to 0.8. An item that fails to parse, such as
				// "150", is kept as a decoy instead.
				var parsedSuccess = double.TryParse(others[0].Replace("]", "").Replace("%", ""), out var parsedValue) && parsedValue >= double.Epsilon && parsedValue <= 100;
				if (parsedSuccess) {
					parsedConfidence = Math.Round((parsedValue > 1) ? (parsedValue/100) : (Math.Min(1, parsedValue)), 2);
					if (parsedConfidence.AlmostEquals(0)) {
						parsedConfidence = .8;
					}
				}

				if (others.Length > (parsedSuccess ? 1 : 0)) {
					// Decoys are the remaining items with the closing bracket stripped, trimmed
					// and upper-cased. Any that equal the phrase are dropped and duplicates
					// removed. Sorting makes the '^'-joined form independent of the order they
					// were written in.
					var decoys = others.Skip(parsedSuccess ? 1 : 0).Select(pp => {
							var trimmed = pp.TrimEnd();
							return (trimmed.EndsWith("]") ? trimmed.Substring(0, trimmed.Length - 1) : trimmed).TrimStart().ToUpper();
						})
						.Where(dp => dp != phrase).Distinct().OrderBy(pp => pp).ToArray();
					if ((decoys?.Length ?? 0) > 0) {
						decoysByVs[phrase] = decoys;
					}
				}

				speechConfidenceByVs[phrase] = parsedConfidence;
			}

			if (toRemove != null) {
				schedules = schedules.Where(s => !toRemove.Contains(s)).ToList();
				if (schedules.Count == 0) {
					ClearEngine();
					return;
				}
			}

			var currPhrases = _schedulesByShortcut.Keys.ToDictionary(s => s, s => false);
			// Marks an existing phrase as changed when it gained decoys, lost them, or its joined
			// decoy string differs from the stored one.
			var changedDecoys = currPhrases.Keys.Where(p => (!decoysByVs.TryGetValue(p, out var decoys) || _decoysByPhrase.ContainsKey(p)) ?
										(_decoysByPhrase.TryGetValue(p, out var oldDecoy) && (!decoysByVs.ContainsKey(p) || oldDecoy != string.Join("^", decoys))) : true).ToList();
			if (changedDecoys.Count > 0) {
				changedDecoys.ForEach(cd => _decoysByPhrase.TryRemove(cd, out _));
			}

			_schedulesByShortcut = schedules.GroupBy(s => s.VoiceShortcut.Split('[')[0].TrimEnd()).ToDictionary(grp => grp.Key, grp => grp.ToList());
			var newPhrases = _schedulesByShortcut.Keys.ToDictionary(s => s, s => false);

			// Grammars are unloaded for phrases that are gone and for phrases whose decoys
			// changed; the latter are rebuilt by the next loop.
			foreach (var phrase in currPhrases.Keys.Where(cp => !newPhrases.ContainsKey(cp) || changedDecoys.Contains(cp)).ToList()) {
				if (_grammarByPhrase.TryRemove(phrase, out var grammar)) {
					try {
						try {
							grammar.Enabled = false;
						} catch { }

						_speechRecognitionEngine.UnloadGrammar(grammar);
					} catch (Exception ex) {
						try {
							_logger.LogError($"Problem unloading grammar {phrase}", ex);
						} catch { }
					}
				}
			}

			foreach (var newPhrase in newPhrases.Keys.Where(np => !currPhrases.ContainsKey(np) || changedDecoys.Contains(np)).ToList()) {
				try {
					string[] decoys = null;
					if (decoysByVs.TryGetValue(newPhrase, out decoys)) {
						// A decoy that is itself a live phrase is removed, so speaking it still
						// triggers that phrase's own schedules.
						decoys = decoys.Where(d => !_schedulesByShortcut.ContainsKey(d)).ToArray();
						if ((decoys?.Length ?? 0) > 0) {
							var decoyStr = string.Join("^", decoys);
							_decoysByPhrase.AddOrUpdate(newPhrase, decoyStr, (k, v) => decoyStr);
						}
					}
					// With decoys, the grammar is a choice between the phrase and its decoys, so
					// similar speech can match a decoy instead of the phrase.
					var g = new Grammar((decoys?.Length ?? 0) > 0 ? 
										new GrammarBuilder(new Choices(new string[] { newPhrase }.Concat(decoys).ToArray())) :
										new GrammarBuilder(newPhrase)) {
										Name = newPhrase, Enabled = true
									};

					// If a grammar for this phrase is still present, it is disabled and unloaded
					// before the new one replaces it.
					_grammarByPhrase.AddOrUpdate(newPhrase, g, (k, v) => {
						try {
							v.Enabled = false;
							_speechRecognitionEngine.UnloadGrammar(v);
						} catch { }

						return g;
					});

					if (!speechConfidenceByVs.TryGetValue(newPhrase, out var confidence)) {
						confidence = .8;
					}

					g.SpeechRecognized += (s, e) => {
										bool isDecoy = false;
										try {
											// A result whose text is not a current phrase key came
											// from a decoy; it is logged but never starts
											// schedules.
											isDecoy = !_schedulesByShortcut.ContainsKey(e?.Result?.Text?.Trim().ToUpper());
										} catch { }

										bool isGood = false;
										try {
											// The threshold is captured when the grammar is built,
											// so it only changes when this phrase's grammar is
											// reloaded.
											isGood = !isDecoy && (e?.Result?.Confidence ?? 0) >= confidence;
										} catch { }
										try {
											_logger.LogInfo($"Voice {(isDecoy ? "decoy " : "")}shortcut recognized; shortcut = {e?.Result?.Text}; confidence = {e?.Result?.Confidence}{(isGood | isDecoy ? "" : " (too low)")}");
										} catch { }

										if (isGood) {
											VoiceEvent.SpeechRecognized(e);
										}

									};

					_speechRecognitionEngine.LoadGrammar(g);
				} catch(Exception) {
					try {
						_logger.LogError($"Problem loading grammar {newPhrase}");
					} catch { }
				}
			}

			if (newEngine) {
				// Loaded only with a new engine, and its results are ignored, so it competes with
				// the phrase grammars without firing any schedule.
				var grammar = new DictationGrammar();
				grammar.Name = "DICTATION_GRAMMAR";
				grammar.Enabled = true;
				grammar.SpeechRecognized += (s, e) => { };
				_speechRecognitionEngine.LoadGrammar(grammar);

				// Recognition starts only after every grammar is loaded.
				SetNewEngine(true);
			}

			Init();
		}

		#endregion Public Methods and Operators

		#region Methods

		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void SetNewEngine(bool firstTry) {
			try {
				_speechRecognitionEngine.RecognizeAsync(RecognizeMode.Multiple);
			} catch (Exception e) {
				try {
					_logger.LogError($"Problem calling RecognizeAsync", e);
				} catch { }

				// If the engine reports it is already recognizing, it is stopped and one retry
				// runs after 500 ms. Any other failure, or a failed retry, discards the engine so
				// the next SetShortcuts builds a new one.
				if (firstTry && e?.Message?.Contains("while doing recognition") == true) {
					try {
						_speechRecognitionEngine.RecognizeAsyncStop();
					} catch { }

					Task.Run(async () => {
						await Task.Delay(500).ConfigureAwait(false);
						SetNewEngine(false);
					}).ConfigureAwait(false);
				} else {
					_grammarByPhrase.Clear();
					try {
						_speechRecognitionEngine.RecognizeAsyncStop();
					} catch { }
					try {
						_speechRecognitionEngine.UnloadAllGrammars();
					} catch { }
					try {
						_speechRecognitionEngine.Dispose();
					} catch { }

					_speechRecognitionEngine = null;
				}
			}
		}

		private static void SpeechRecognized(SpeechRecognizedEventArgs e) {
			// Normalized the same way as the grouping keys, so "sales report" matches "SALES
			// REPORT".
			string key = (e?.Result?.Text?.Trim().ToUpper()) ?? string.Empty;
			List<WorkbookSchedule> wbs = null;
			if (_schedulesByShortcut?.TryGetValue(key, out wbs) == true && (wbs?.Count ?? 0) > 0) {
				// Runs on the pool so the recognition handler returns at once; the second argument
				// is always true from this path.
				Task.Run(() => {
					try {
						_wbCheckerStarter(wbs, true);
					} catch (Exception ex) {
						try {
							_logger.LogError("Problem calling CheckWorkbooks from VoiceEvent.SpeechRecognized", ex);
						} catch { }
					}
				}).ConfigureAwait(false);
			}
		}

		public static void Init() {
			try {
				if (IsInitialized) {
					return;
				}

				// Checked again under the lock so concurrent callers start only one reset thread.
				lock (_initLock) {
					if (IsInitialized) {
						return;
					}

					try {
						_logger = _logger ?? Logger.GetLogger(LoggerChannel);
					} catch { }

					// A background thread, so it does not keep the process alive.
					new Thread(ResetSpeechEngine) { IsBackground = true }.Start();

					IsInitialized = true;
				}
			} catch (Exception ex) {
				try {
					_logger.LogError("Problem initializing VoiceEvent", ex);
				} catch { }
			}
		}

		private static void ResetSpeechEngine() {
			// 3 × 3600 × 1000 = 10,800,000 ms between resets.
			int sleepTime = 3 * /*hr*/3600 /*sec*/* 1000 /*msec*/; //3 hours
			while (true) {
				Thread.Sleep(sleepTime);
				// Skips the reset when voice is simply off, but still retries after a failed
				// engine creation.
				if (_speechRecognitionEngine == null && !_newSreError) {
					continue;
				}

				try {
					ClearEngine();
					// Rebuilding from scratch makes every phrase count as new, so all grammars and
					// a new engine are created.
					SetShortcuts(_schedules, _wbCheckerStarter);
				} catch (Exception ex) {
					try {
						_logger.LogError("Problem resetting speech engine", ex);
					} catch { }
				}
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		internal static void ClearEngine() {
			if (_speechRecognitionEngine != null) {
				_grammarByPhrase.ForEach(kvp => {
					try {
						_speechRecognitionEngine.UnloadGrammar(kvp.Value);
					} catch { }
				});
			}
			_grammarByPhrase.Clear();

			// Replaced with an empty map so any handler still firing finds no phrases and treats
			// results as decoys.
			_schedulesByShortcut = new Dictionary<string, List<WorkbookSchedule>>();

			if (_speechRecognitionEngine != null) {
				try {
					_speechRecognitionEngine.RecognizeAsyncStop();
				} catch { }
				try {
					_speechRecognitionEngine.UnloadAllGrammars();
				} catch { }
				try {
					_speechRecognitionEngine.Dispose();
				} catch { }

				_speechRecognitionEngine = null;
			}
		}
		#endregion Methods
	}
}
