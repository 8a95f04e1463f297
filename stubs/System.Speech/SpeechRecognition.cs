// Stand-in for System.Speech.Recognition (the Windows speech engine and its microphone), which Mono
// does not have. It holds only the members VoiceEvent calls. The "microphone" is a text file named by
// the SPEECH_INPUT_FILE environment variable: each line written to it is one thing heard, read from
// the start of the file and then as lines are appended. A line is matched against the phrases of the
// loaded, enabled grammars; the closest phrase raises its grammar's SpeechRecognized with that phrase
// as Text and its likeness to the line (1 - edit distance / longer length) as Confidence. A line no
// phrase is at least half like goes to a loaded DictationGrammar instead.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
	public enum RecognizeMode
	{
		Single,
		Multiple
	}

	public class Choices
	{
		internal readonly string[] Phrases;

		public Choices(params string[] phrases)
		{
			Phrases = phrases;
		}
	}

	public class GrammarBuilder
	{
		internal readonly string[] Phrases;

		public GrammarBuilder(string phrase)
		{
			Phrases = new[] { phrase };
		}

		public GrammarBuilder(Choices alternateChoices)
		{
			Phrases = alternateChoices.Phrases;
		}
	}

	public class Grammar
	{
		internal readonly string[] Phrases;

		public Grammar(GrammarBuilder builder)
		{
			Phrases = builder.Phrases;
		}

		protected Grammar()
		{
			Phrases = new string[0];
		}

		public string Name { get; set; }

		public bool Enabled { get; set; } = true;

		public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;

		internal void Raise(object engine, string text, float confidence) =>
			SpeechRecognized?.Invoke(engine, new SpeechRecognizedEventArgs(new RecognitionResult(text, confidence)));
	}

	/// <summary>Free speech: gets the lines that no phrase grammar matched.</summary>
	public class DictationGrammar : Grammar
	{
	}

	public class RecognitionResult
	{
		internal RecognitionResult(string text, float confidence)
		{
			Text = text;
			Confidence = confidence;
		}

		public string Text { get; }

		public float Confidence { get; }
	}

	public class SpeechRecognizedEventArgs : EventArgs
	{
		internal SpeechRecognizedEventArgs(RecognitionResult result)
		{
			Result = result;
		}

		public RecognitionResult Result { get; }
	}

	public class SpeechRecognitionEngine : IDisposable
	{
		private const float MinPhraseConfidence = .5f;

		/// <summary>How far each input file has been heard, so a new engine does not hear it again.</summary>
		private static readonly ConcurrentDictionary<string, long> HeardUpTo = new ConcurrentDictionary<string, long>();

		private readonly List<Grammar> _grammars = new List<Grammar>();
		private string _inputFile;
		private volatile bool _recognizing;

		public void SetInputToDefaultAudioDevice()
		{
			_inputFile = Environment.GetEnvironmentVariable("SPEECH_INPUT_FILE");
			if (string.IsNullOrWhiteSpace(_inputFile))
			{
				// What the Windows engine says when there is no audio input device
				throw new InvalidOperationException("Cannot find the requested data item, such as a data key or value.");
			}
		}

		public void LoadGrammar(Grammar grammar)
		{
			lock (_grammars)
			{
				_grammars.Add(grammar);
			}
		}

		public void UnloadGrammar(Grammar grammar)
		{
			lock (_grammars)
			{
				_grammars.Remove(grammar);
			}
		}

		public void UnloadAllGrammars()
		{
			lock (_grammars)
			{
				_grammars.Clear();
			}
		}

		public void RecognizeAsync(RecognizeMode mode)
		{
			_recognizing = true;
			new Thread(() => Listen(mode)) { IsBackground = true }.Start();
		}

		public void RecognizeAsyncStop() => _recognizing = false;

		public void Dispose() => _recognizing = false;

		private void Listen(RecognizeMode mode)
		{
			while (_recognizing)
			{
				foreach (var line in ReadNewLines())
				{
					if (_recognizing && Recognize(line.Trim()) && mode == RecognizeMode.Single)
					{
						_recognizing = false;
					}
				}

				Thread.Sleep(100);
			}
		}

		/// <summary>The whole lines appended to the input file since it was last read.</summary>
		private string[] ReadNewLines()
		{
			if (!File.Exists(_inputFile))
			{
				return new string[0];
			}

			var position = HeardUpTo.GetOrAdd(_inputFile, 0);
			using (var fs = new FileStream(_inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				fs.Seek(position, SeekOrigin.Begin);
				var bytes = new byte[Math.Max(0, fs.Length - position)];
				var count = fs.Read(bytes, 0, bytes.Length);
				var end = count == 0 ? -1 : Array.LastIndexOf(bytes, (byte)'\n', count - 1);
				if (end < 0)
				{
					return new string[0];
				}

				HeardUpTo[_inputFile] = position + end + 1;
				return Encoding.UTF8.GetString(bytes, 0, end).Split('\n').Where(l => l.Trim().Length > 0).ToArray();
			}
		}

		private bool Recognize(string heard)
		{
			Grammar[] grammars;
			lock (_grammars)
			{
				grammars = _grammars.Where(g => g.Enabled).ToArray();
			}

			var best = grammars.SelectMany(g => g.Phrases.Select(p => new { Grammar = g, Phrase = p, Confidence = Likeness(heard, p) }))
				.OrderByDescending(m => m.Confidence).FirstOrDefault();
			if (best != null && best.Confidence >= MinPhraseConfidence)
			{
				best.Grammar.Raise(this, best.Phrase, best.Confidence);
				return true;
			}

			var dictation = grammars.OfType<DictationGrammar>().FirstOrDefault();
			dictation?.Raise(this, heard, 1);
			return dictation != null;
		}

		/// <summary>1 - the edit distance between the two texts (ignoring case) / the longer length.</summary>
		private static float Likeness(string a, string b)
		{
			a = a.ToUpperInvariant();
			b = b.ToUpperInvariant();
			var prev = Enumerable.Range(0, b.Length + 1).ToArray();
			for (var i = 1; i <= a.Length; i++)
			{
				var curr = new int[b.Length + 1];
				curr[0] = i;
				for (var j = 1; j <= b.Length; j++)
				{
					curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
				}

				prev = curr;
			}

			return 1 - (float)prev[b.Length] / Math.Max(1, Math.Max(a.Length, b.Length));
		}
	}
}
