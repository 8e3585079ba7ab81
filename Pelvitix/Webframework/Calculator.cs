/*
 * Evaluates arithmetic text with +, -, *, /, brackets, named functions and parameters supplied by
 * a callback. Parse tokenizes with GetNextToken and builds postfix steps on a stack of bracket
 * levels: an operator stays pending until its right value arrives, and * or / after + or - opens
 * an automatic level so it runs first. Closing a level appends its steps to the parent, followed
 * by any operator parked there. Calculate closes leftover automatic levels, runs the base level's
 * steps on a value stack and builds a readable formula. Check, GetParamNames and Calculate all
 * read the levels that Parse leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;

using Pelvitix.Util;

namespace Pelvitix.Webframework
{
	/// <summary>
	/// Keeps all parse state in instance fields, so one instance works on one formula at a time.
	/// </summary>
	public class Calculator
	{
		public const string OP_ADD = "+";
		public const string OP_SUB = "-";
		public const string OP_MUL = "*";
		public const string OP_DIV = "/";

		/// <summary>
		/// Placeholder operator inserted where a value is directly followed by an opening bracket.
		/// It is also the name FuSkip2 is registered under, so such steps evaluate to NaN.
		/// </summary>
		public const string OP_MISSIING = "[op?]";

		/// <summary>
		/// Holds one self-test formula with its expected result. RunSelfTest fills either
		/// CalculatedValue and ParsedFormula, or ParseError.
		/// </summary>
		public class TestCase
		{
			public string Src;

			public double CalculatedValue = double.NaN;
			public double TargetValue = double.NaN;
			public string ParsedFormula = null;
			public string ParseError = null;
			
			public TestCase(string src, double result)
			{
				this.Src = src;
				this.TargetValue = result;
			}


			/// <summary>
			/// NaN never equals anything. A case whose calculation returned null leaves
			/// CalculatedValue at NaN, so it is invalid even without a parse error.
			/// </summary>
			public bool IsValid
			{
				get
				{
					return ParseError == null 
							&& CalculatedValue == TargetValue;
				}
			}
			/// <summary>
			/// A passing case reads "1 + 1 = 2 =&gt; 1 + 1 = 2". A failure gets the prefix "Error:
			/// ", and a parse error replaces the whole comparison.
			/// </summary>
			public string ResultText
			{
				get
				{
					StringBuilder sb = new StringBuilder();
					
					if( ! IsValid )
						sb.Append("Error: ");
					if (ParseError != null)
						sb.Append(ParseError);
					else
					{
						sb.Append(Src);
						sb.Append(" = ");
						sb.Append(TargetValue);

						sb.Append(" => ");
						sb.Append(String.IsNullOrEmpty(ParsedFormula) ? "?" : ParsedFormula);
						sb.Append(" = ");
						sb.Append(CalculatedValue);
					}

					return sb.ToString();
				}
			}

			public override string ToString()
			{
				return ResultText;
			}

			/// <summary>
			/// Runs seven fixed formulas through one calculator whose parameters come from
			/// DummyParams. Returns true only if every case is valid, and testCases is filled even
			/// when some fail. Each Check and Parse calls Clear, so the cases don't share bracket
			/// levels or errors.
			/// </summary>
			public static bool RunSelfTest(string sessionId, out List<TestCase> testCases)
			{
				bool ok = true;
								
				testCases = new List<TestCase>();
				Calculator calculator = new Calculator(sessionId, new ResolveParamFct(DummyParams));
				calculator.AllowDebugOutput = true;

				// With p1 = 10 and p2 = 20 this expects 10 + 20 / 40 = 10.5, which holds only if
				// division is ranked above addition.
				testCases.Add(new TestCase("p1 + p2 / 40", 10.5));
				testCases.Add(new TestCase("1 + 1", 2));
				testCases.Add(new TestCase("127 + 10 * 2", 147));
				// Expects (1 + 14) / -2 = -7.5. The next case checks that abs turns it into 7.5.
				testCases.Add(new TestCase("(1 + 2*( 3 + 4)) / (5 - 7)", -7.5));
				testCases.Add(new TestCase("(1 + 2*( 3 + 4)) / abs(5 - 7)", 7.5));
				testCases.Add(new TestCase("RoundTo(127 + 10 * 2,10)", 150));
				testCases.Add(new TestCase("20 + RoundTo(127 + 10 * 2,10)", 170));

				foreach (TestCase tc in testCases)
					calculator.RunSelfTest(tc);

				foreach (TestCase tc in testCases)
					if (!tc.IsValid)
					{
						ok = false;
						break;
					}

				return ok;
			}

			/// <summary>
			/// Self-test resolver that sets p1 to 10 and p2 to 20. For any other name it returns
			/// false, which CalculateLevel reports as an invalid parameter.
			/// </summary>
			private static bool DummyParams(string paramName, CalcValue target)
			{
				bool ok = true;

				switch (paramName)
				{
					case "p1":
						target.Value = 10;
						break;
					case "p2":
						target.Value = 20;
						break;
					default:
						ok = false;
						break;
				}

				return ok;
			}
		}

		/// <summary>
		/// Stack of nested bracket levels. The bottom one is created by Clear and is never popped,
		/// because CloseOneBracket refuses when only one level is left.
		/// </summary>
		private Stack<BracketContent> _CalcLevels = new Stack<BracketContent>();

		/// <summary>
		/// Only the first message since the last Clear is kept here; later ones are only traced.
		/// </summary>
		private string _FirstErrorMessage;

		public string FirstErrorMessage
		{
			get { return _FirstErrorMessage; }
		}

		/// <summary>
		/// Cleared by any parse or calculation error and reset only by Clear. After a failure,
		/// Calculate therefore returns null until the formula is parsed again.
		/// </summary>
		private bool _IsOk = true;
		
		public enum ErrorCodes
		{
			NoError = 0,
			ErrorIgnore = 1,
			OpBeforeBracketMissing = 2
		}

		/// <summary>
		/// Sets a value on target for a parameter name. Returning false makes CalculateLevel report
		/// the name, but the step is still used.
		/// </summary>
		public delegate bool ResolveParamFct(string paramName, CalcValue target);

		public bool AllowDebugOutput;

		private static char[] WhitespaceDelimiters = new char[] { ' ', '\t', '\r', '\n' };


		/// <summary>
		/// Holds an operator that has been read but not yet placed. AddValue emits it after the
		/// next value, giving postfix order (1 + 2 becomes 1, 2, +). AddOpeningBracket instead
		/// parks it until the bracket closes.
		/// </summary>
		private string _PendingOperator;

		private string _SessionId;

		private ResolveParamFct _ParamResolver;

		/// <summary>
		/// Filled by CheckParamName while Check or GetParamNames run Calculate; each name appears
		/// once.
		/// </summary>
		private List<string> _ParamNames = new List<string>();

		/// <summary>
		/// Keyed by lower-case name, so lookups through GetFunction ignore case. The four operators
		/// are registered here under their symbols as well.
		/// </summary>
		private Dictionary<string, ICalculatorFunction> _Functions = new Dictionary<string,ICalculatorFunction>();

	
		/// <summary>
		/// Registers the operators, the placeholder function, Abs and RoundTo, then lets Clear
		/// create the base level.
		/// </summary>
		public Calculator(string sessionId, ResolveParamFct paramResolver)
		{
			_SessionId = sessionId;

			this._ParamResolver = paramResolver;

			this.AddFunction(new FuAdd());
			this.AddFunction(new FuSub());
			this.AddFunction(new FuMul());
			this.AddFunction(new FuDiv());
			this.AddFunction(new FuSkip2());
			this.AddFunction(new FuAbs());
			this.AddFunction(new FuRoundTo());

			this.Clear();
		}

		/// <summary>
		/// Resets to a single empty user level with no pending operator and no error. Parse calls
		/// this first.
		/// </summary>
		public void Clear()
		{
			_CalcLevels.Clear();

			BracketContent bracket = new BracketContent();
			_CalcLevels.Push(bracket);
			
			_FirstErrorMessage = null;
			_IsOk = true;
			_PendingOperator = null;
		}

		/// <summary>
		/// A function with the same name in any letter case replaces the earlier one.
		/// </summary>
		public void AddFunction(ICalculatorFunction fu)
		{
			_Functions[fu.Name.ToLowerInvariant()] = fu;
		}

		/// <summary>
		/// Returns null for null, empty or unknown names. The lookup ignores case, so "abs" finds
		/// Abs.
		/// </summary>
		private ICalculatorFunction GetFunction(string fuName)
		{
			ICalculatorFunction fu;
			if (!String.IsNullOrEmpty(fuName))
			{
				_Functions.TryGetValue(fuName.ToLowerInvariant(),out fu);
				 
			}
			else
				fu = null;

			return fu;
		}

		class FuAdd : ICalculatorFunction
		{
			public string Name
			{
				get { return Calculator.OP_ADD; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue { Value = d[0].Value + d[1].Value };
			}
		}

		class FuSub : ICalculatorFunction
		{
			public string Name
			{
				get { return Calculator.OP_SUB; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue { Value = d[0].Value - d[1].Value };
			}
		}

		class FuMul : ICalculatorFunction
		{
			public string Name
			{
				get { return Calculator.OP_MUL; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue { Value = d[0].Value * d[1].Value };
			}
		}

		class FuDiv : ICalculatorFunction
		{
			public string Name
			{
				get { return Calculator.OP_DIV; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			/// <summary>
			/// Uses double division, so dividing by zero gives infinity or NaN instead of throwing.
			/// </summary>
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue { Value = d[0].Value / d[1].Value };
			}
		}

		/// <summary>
		/// Fake addition of an open or close bracket, there must be at least two parameters.
		/// </summary>
		class FuSkip2 : ICalculatorFunction
		{
			public string Name
			{
				get { return OP_MISSIING; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue();
			}
		}

		class FuAbs : ICalculatorFunction
		{
			public string Name
			{
				get { return "Abs"; }
			}
			public int ParamCount
			{
				get { return 1; }
			}
			public CalcValue Calulate(CalcValue[] d)
			{
				return new CalcValue { Value = Math.Abs(d[0].Value) };
			}
		}

		class FuRoundTo : ICalculatorFunction
		{
			public string Name
			{
				get { return "RoundTo"; }
			}
			public int ParamCount
			{
				get { return 2; }
			}
			/// <summary>
			/// A NaN digit count returns NaN before reaching Convert.ToInt32, which throws on NaN.
			/// Other values are rounded to the nearest integer, with ties going to even.
			/// </summary>
			public CalcValue Calulate(CalcValue[] d)
			{
				if (double.IsNaN(d[1].Value))
					return new CalcValue();
				return new CalcValue { Value = Format.RoundTo(d[0].Value, Convert.ToInt32(d[1].Value)) };
			}
		}
		

		/// <summary>
		/// Rebuilds the level stack from src one token at a time. Operators go to AddOperator, and
		/// brackets open or close levels. A comma closes only automatic levels, so each function
		/// argument starts fresh, and a quote toggles literal mode. Any other token is tried first
		/// as a function name, then as a culture-independent number, and otherwise becomes a
		/// parameter name. Errors are recorded through ReportMessage and _IsOk, and parsing
		/// continues to the end of the text.
		/// </summary>
		public void Parse(string src)
		{
			int pos = 0;
			int tokenStartPos;
			string token;
			
			// These single-character tokens end a word even without whitespace, so "10*2" splits
			// into 10, * and 2.
			string[] tokens = new string[] { Calculator.OP_ADD, Calculator.OP_SUB, Calculator.OP_MUL, Calculator.OP_DIV, "(", ")", ",", "\"" };
			ICalculatorFunction nextFunction = null;
			BracketContent bracket;

			// True between quote tokens. Words read in that state become string literals in
			// ValueStr instead of numbers or parameter names, while operators and brackets are
			// still handled as usual.
			bool skipBracketLogic = false;

			this.Clear();

			while (true)
			{
				token = GetNextToken(src,ref pos,tokens,WhitespaceDelimiters,out tokenStartPos);

				if (token == null) break;

				// A function name must be followed directly by "(". Otherwise it is dropped with a
				// message, and the name is not kept as a value.
				if (nextFunction != null && token != "(")
				{
					nextFunction = null;
					ReportMessage("Function must be followed by \"(\".");
				}

				switch (token)
				{
					case Calculator.OP_ADD:
					case Calculator.OP_SUB:
					case Calculator.OP_MUL:
					case Calculator.OP_DIV:
						this.AddOperator(token);
						break;
					case "(":
						bracket = this.AddOpeningBracket();
						// The function is attached to the new level and is appended as its last
						// step, after its arguments, when that level closes.
						bracket.Function = nextFunction;
						nextFunction = null;
						break;
					case ",":
						this.CloseAutoBrackets(BracketContent.BracketTypes.AllAuto);
						break;
					case ")":
						this.AddClosingBracket();
						break;
					case "\"":

						skipBracketLogic = ! skipBracketLogic;

						break;
					default:
						nextFunction = GetFunction(token);
						if (nextFunction != null)
						{
							WriteDebugStack(token);
							break;
						}



						CalcValue value = new CalcValue();

						if (skipBracketLogic)
							value.ValueStr = token;
						else
						{
							object parsedNumber = Format.FromCultIndepStr(token, Format.DataType.Float);
							if (parsedNumber != null)
								value.Value = Convert.ToDouble(parsedNumber);
							else
								value.ParamName = token;
						}

						AddValue(value);


						break;

				}
			}
		}

		/// <summary>
		/// Reads the next token.
		/// </summary>
		/// <param name="pos">position for next round, needs to be set to 0 before first round</param>
		/// <param name="tokenStartPos">-1 if the call fails</param>
		public static string GetNextToken(string src, ref int pos,
										string[] tokens,
										char[] delimiters,
										out int tokenStartPos)
		{
			// Grows a substring from the first non-delimiter. It stops when the substring equals
			// an entry of tokens (ignoring case), when delimiters follow, or when a token starts
			// at the next position. For "10*2" from pos 0, "1" matches nothing and "10" is
			// followed by "*", so "10" is returned with pos left at 2. At the end of src the
			// remaining text is returned, and the call after that returns null with pos -1.
			string token = null;
			tokenStartPos = -1;

			if (null != src && null != tokens && pos >= 0)
			{

				int max = src.Length;
				tokenStartPos = SkipSpace(src, pos, delimiters);

				if (tokenStartPos < max)
				{
					
					for (pos = tokenStartPos; pos < max; )
					{
						token = src.Substring(tokenStartPos, pos - tokenStartPos + 1);
						foreach (string s in tokens)
							if (String.Compare(s, token, true) == 0)
							{
								pos++; // jump over next round
								return token;
							}

						pos++;
						int afterTokenPos = SkipSpace(src, pos, delimiters);

						if (afterTokenPos > pos)
						{
							pos = afterTokenPos;
							return token;
						}

						// Returning here leaves pos on the matched token, so the next call returns
						// that token.
						if (pos < max)
							foreach (string s in tokens)
							{
								int result = HasMatch(src, pos, s);
								if (result >= 0)
									return token;
							}



					} // for
				} // if pos-end
			} // if params-ok

			if (token == null)
			{
				tokenStartPos = -1;
				pos = -1;
			}


			return token;
		}

		/// <summary>
		/// Returns the length of searchFor if src holds it at srcPos, comparing upper-cased chars.
		/// Returns -1 on a mismatch, when the match would run past the end of src, or when either
		/// string is null. An empty searchFor returns 0.
		/// </summary>
		public static int HasMatch(string src, int srcPos, string searchFor)
		{
			int result = -1;
			if (null != src && null != searchFor)
			{
				int len = searchFor.Length;

				if (srcPos + len - 1 < src.Length)
				{
					for (int i = 0; i < len; i++ )
					{
						char c1 = src[srcPos+i];
						char c2 = searchFor[i];

						if (Char.ToUpper(c1) != Char.ToUpper(c2))
							return -1; // no match
					}

					// all chars are the same -> match
					result = len;
				} // if pos-end
			} // if params-ok

			return result;
		}

		/// <summary>
		/// Returns the first index from scur whose char is not in delimiters, or src.Length if
		/// there is none.
		/// </summary>
		private static int SkipSpace(string src, int scur, char[] delimiters)
		{
			int smax = src.Length;
			for ( ; scur < smax; scur++)
			{
				char chk = src[scur];

				if (!IsOfAny(chk, delimiters))
					break;
			}

			return scur;
		}

		private static bool IsOfAny(char c, char[] checkList)
		{
			foreach (char chk in checkList)
				if (c == chk)
					return true;

			return false;
		}

		/// <summary>
		/// Parses src and runs a calculation that only collects parameter names, so no values are
		/// needed and parameters stay NaN. Returns the first error message, or null if there was
		/// none.
		/// </summary>
		public string Check(string src)
		{
			this.Parse(src);

			this.Calculate(CheckParamName);

			return this._FirstErrorMessage;
		}

		/// <summary>
		/// Reuses the levels from the last Parse. It returns the internal list itself, which the
		/// next call clears.
		/// </summary>
		public List<string> GetParamNames()
		{
			this._ParamNames.Clear();

			this.Calculate(CheckParamName);

			return _ParamNames;
		}
		
		private bool CheckParamName(string paramName, CalcValue cv)
		{
			if (!_ParamNames.Contains(paramName))
				_ParamNames.Add(paramName);

			return true;
		}

		/// <summary>
		/// A pending operator is added to the current level and flagged as waiting, so
		/// CloseOneBracket can move it after the bracket's steps: 2 * (3 + 4) becomes 2, 3, 4, +,
		/// *. Without an operator, steps already in the level mean a value precedes the bracket. In
		/// that case the placeholder OP_MISSIING is inserted and _IsOk is cleared, without a
		/// message. An empty level, as at the start or right after another "(", needs no operator.
		/// </summary>
		private BracketContent AddOpeningBracket()
		{
			CalcValue op = CheckPendingOperator();

			if (op != null)
				op.Flags |= CalcValue.CVFlags.WaitingForClosingBracket;
			else
			{
				// ensure that no value and bracket in a row
				bool needsOperator = true;

				if (this._CalcLevels.Count > 0)
				{
					BracketContent bracketBefore = this._CalcLevels.Peek();
					if (bracketBefore.Steps.Count == 0)
						needsOperator = false;
				}

				if (needsOperator)
				{
					_IsOk = false;
					op = new CalcValue();
					BracketContent bracket = this._CalcLevels.Peek();
					bracket.Steps.Add(op);
					op.OpOrFu = Calculator.OP_MISSIING;
					op.Flags |= CalcValue.CVFlags.WaitingForClosingBracket;
				}
			}

			BracketContent newBlock = new BracketContent();
			this._CalcLevels.Push(newBlock);
			WriteDebugStack("(");

			return newBlock;
		}

		/// <summary>
		/// Automatic levels inside the user bracket are closed first, so in "(1 + 2 * 3)" both the
		/// level for 2 * 3 and the user level end here.
		/// </summary>
		public void AddClosingBracket()
		{
			CloseAutoBrackets(BracketContent.BracketTypes.AllAuto);
			CloseOneBracket();
		}

		/// <summary>
		/// Keeps closing the top level while its type shares a bit with bt. Base and user levels
		/// have type 0, so the loop stops at the nearest one.
		/// </summary>
		private void CloseAutoBrackets(BracketContent.BracketTypes bt)
		{
			while (true)
			{
				BracketContent bracket = this._CalcLevels.Peek();
				if ((bracket.BracketType & bt) == 0)
					break;

				CloseOneBracket();
			}
		}

		/// <summary>
		/// Pops the top level and adds its function step, if any. The steps are appended to the
		/// parent before the operator that was waiting for this bracket is re-added. A user bracket
		/// ending in an operator or function gets PrintBrackets, so the formula keeps its
		/// parentheses. With only the base level left, it reports too many closing brackets
		/// instead.
		/// </summary>
		private void CloseOneBracket()
		{
			if (this._CalcLevels.Count <= 1)
			{ // target can't be removed
				this.ReportMessage("To many closing brackets.");
				_IsOk = false;

			}
			else
			{
				// - remove value waiting for closing -
				CalcValue openingBracketValue;

				
				BracketContent calcBracket = this._CalcLevels.Pop();
				List<CalcValue> calcList = calcBracket.Steps;

				if (calcBracket.Function != null)
				{
					CalcValue function = new CalcValue();
					function.OpOrFu = calcBracket.Function.Name;
					calcList.Add(function);
				}

				BracketContent targetBracket = this._CalcLevels.Peek();
				List<CalcValue> targetList = targetBracket.Steps;
				int idx = targetList.Count -1;

				if (idx >= 0 && ((targetList[idx].Flags & CalcValue.CVFlags.WaitingForClosingBracket ) != 0))
				{
					openingBracketValue = targetList[idx];
					openingBracketValue.Flags &= ~CalcValue.CVFlags.WaitingForClosingBracket;
					targetList.RemoveAt(idx);
				}
				else
					openingBracketValue = null;

				idx = calcList.Count - 1;
				bool calcOrderBracket = (calcBracket.BracketType & BracketContent.BracketTypes.AutoCalOrder) != 0;
				if (!calcOrderBracket 
					&& idx >= 0
					&& !String.IsNullOrEmpty(calcList[idx].OpOrFu))
				{
					// - add brackets for disordered calculation by order of user -
					calcList[idx].Flags |= CalcValue.CVFlags.PrintBrackets;
				}

				
				// Finished stops AddOperator from pulling these steps into an automatic level. In
				// (1 + 2) * 3 the + is finished, so the bracket's grouping stands and the result
				// is 9.
				foreach (CalcValue v in calcBracket.Steps)
					v.Flags |= CalcValue.CVFlags.Finished;

				targetList.AddRange(calcBracket.Steps);
				
				// -  - move the opening bracket step to the fires position -
				if (openingBracketValue != null)
					targetBracket.Steps.Add(openingBracketValue);
			}

			WriteDebugStack(")");
		}

		/// <summary>
		/// Report an calculation error. Set _IsOk first.
		/// </summary>
		/// <param name="message"></param>
		private void ReportMessage(string message)
		{
			// Every message is traced under the session id, whether or not it becomes the first
			// error.
			Tracing.Trace(this._SessionId, Tracing.Keys.Calculate, "Calculate", message);

			if (this._FirstErrorMessage == null)
				this._FirstErrorMessage = message;
		}

		/// <summary>
		/// Adds an operator.
		/// </summary>
		/// <param name="op"></param>
		public void AddOperator(string op)
		{
			// A null or empty op is ignored. Two operators in a row are reported, and the second
			// replaces the first as pending.
			if (!String.IsNullOrEmpty(op))
			{
				if (_PendingOperator != null)
				{
					this.ReportMessage("Two many operators: " + _PendingOperator + ", " + op);
					_IsOk = false;
				}

				// If the last unfinished step is + or -, it is taken out and its right operand
				// moves into a new automatic level. The + or - then goes back to the parent as a
				// waiting step. So 127 + 10 * 2 ends as 127, 10, 2, *, + once that level closes,
				// giving 147.
				if (op == OP_MUL || op == OP_DIV)
				{// check bracket order for 1 + 2 * ( 3 + 4)

					BracketContent bracketBefore = this._CalcLevels.Peek();
					List<CalcValue> listBefore = bracketBefore.Steps;
					int idx = listBefore.Count - 1;
					string opBefore = null;

					if (idx >=0 && ((listBefore[idx].Flags & CalcValue.CVFlags.Finished) == 0))
						opBefore = listBefore[idx].OpOrFu;

					if (opBefore == OP_ADD || opBefore == OP_SUB)
					{
						CalcValue removed = listBefore[idx];
						listBefore.RemoveAt(idx);

						// - search for the beginning of bracket -
						int level = 1;
						int i;
						for (i = listBefore.Count-1; i >= 0; i--)
						{
							CalcValue chk = listBefore[i];
							if (chk.OpOrFu == null)
								level--;
							else
							{
								ICalculatorFunction chkFu = GetFunction(chk.OpOrFu);
								level += chkFu != null ? chkFu.ParamCount - 1 : 1;
							}

							if (level == 0)
							{
								// 1 - 2 / [3 - 4 - removed ]
								// 1 - 2 / [( 3 - 4 ) - removed ]

								BracketContent autoBracket = new BracketContent();
								autoBracket.BracketType = BracketContent.BracketTypes.AutoCalOrder;
								this._CalcLevels.Push(autoBracket);

								for (int c = i; c < listBefore.Count; c++)
									autoBracket.Steps.Add(listBefore[c]);

								listBefore.RemoveRange(i, listBefore.Count - i);

								listBefore.Add(removed);
								removed.Flags |= CalcValue.CVFlags.WaitingForClosingBracket;

								WriteDebugStack("( " + "[eine Position zurück nachträglich eingefügt]");
								break;

							} // if close found

						} // for search close

						if (level != 0)
						{
							_IsOk = false;
							this.ReportMessage("Error building formula.");
						}
					} // if bracket-order problem
				}
				else if (op == OP_ADD || op == OP_SUB)
				{ // close open order brackets before + and - calcs
					// In 1 + 2 * 3 + 4 this closes the level for 2 * 3, so the first + is placed
					// before the second + is read.
					this.CloseAutoBrackets(BracketContent.BracketTypes.AutoCalOrder);
				}

				_PendingOperator = op;

				// The current level must reduce to exactly one value to serve as the left operand.
				// At the start, as in * 4, it is empty, so a NaN value is added as the operand and
				// the error is recorded.
				BracketContent bracket = this._CalcLevels.Peek();
				if (!CheckSingleValue(bracket.Steps))
				{ // x = * 4 is not allowed
					this.ReportMessage("Value missing before operator \"" + op + "\".");
					_IsOk = false;
					CalcValue skip = new CalcValue();
					skip.Value = Double.NaN; // conents will be ignored by CalcuateLevel
					bracket.Steps.Add(skip);
				}

				this.WriteDebugStack(op);

			} // error ignored
		}

		/// <summary>
		/// Adds the pending operator as a step at the end of the current level and clears it.
		/// Returns null when nothing was pending.
		/// </summary>
		private CalcValue CheckPendingOperator()
		{
			CalcValue pending;
			if (_PendingOperator != null)
			{
				pending = new CalcValue();
				BracketContent bracket = _CalcLevels.Peek();
				bracket.Steps.Add(pending);
				pending.OpOrFu = _PendingOperator;
				_PendingOperator = null;
			}
			else
				pending = null;

			return pending;
		}

		/// <summary>
		/// The value is added before the pending operator is emitted, which puts the operator after
		/// both of its operands.
		/// </summary>
		public CalcValue AddValue(CalcValue step)
		{
			BracketContent bracket = this._CalcLevels.Peek();
			bracket.Steps.Add(step);

			this.CheckPendingOperator(); 

			string stepStr = double.IsNaN(step.Value) ? step.ParamName : step.Value.ToString();
			WriteDebugStack(stepStr==null ? "x?" : stepStr);

			return step;
		}

		/// <summary>
		/// Uses the resolver given to the constructor.
		/// </summary>
		public CalcValue Calculate()
		{
			return this.Calculate(this._ParamResolver);
		}

		/// <summary>
		/// Closes leftover automatic levels and checks that no operator is pending and no user
		/// bracket is open. It then evaluates the base level's postfix steps, where an empty
		/// formula gives one NaN value. On success it returns a new CalcValue carrying the value,
		/// literal and formula. Otherwise it reports an error and returns null. Exceptions are
		/// traced and count as errors.
		/// </summary>
		public CalcValue Calculate(ResolveParamFct paramResolver)
		{
			Stack<CalcValue> calcStack = new Stack<CalcValue>();
			CalcValue result = new CalcValue();

			try
			{
				this.CloseAutoBrackets(BracketContent.BracketTypes.AutoCalOrder);

				if (_PendingOperator != null)
				{
					this.ReportMessage("Not assigned operator: " + _PendingOperator);
					_IsOk = false;
				}

				if (_CalcLevels.Count > 1)
				{
					ReportMessage("Missing closing bracket.");
					_IsOk = false;
				}
				else
				{
					List<CalcValue> calcList = this._CalcLevels.Peek().Steps;
					if (calcList.Count == 0)
						calcStack.Push(new CalcValue());
					else if( ! CalculateLevel(calcStack, calcList, paramResolver, false))
						this._IsOk = false;
				}
			}
			catch (Exception e)
			{
				Tracing.Trace(this._SessionId, e);
				_IsOk = false;
			}


			// A result needs both no recorded error and exactly one item left on the stack.
			if (_IsOk && calcStack.Count == 1)
			{
				CalcValue r = calcStack.Peek();
				result.Value = r.Value;
				result.ValueStr = r.ValueStr;
				result._Formula = r.Formula;

				return result;
			}
			else if (calcStack.Count > 0)
			{
				while (calcStack.Count > 1)
				{
					CalcValue c = calcStack.Pop();
					CalcValue y = calcStack.Peek();
					calcStack.Push(c);

					if (y.IsValue && c.IsValue)
						Calculate(calcStack, this._Functions[Calculator.OP_MISSIING], false);
					else
					{
						ReportMessage("Error cleaning calculation stack.");
						break;
					} // if value found
				}

				CalcValue errorOut = calcStack.Peek();

				this.ReportMessage("Error calculating formula " + errorOut.Formula);

				return null;
			}
			else
			{
				this.ReportMessage("Calculation error, elements on stack: " + calcStack.Count);
				return null;
			}
		}

		/// <summary>
		/// Runs a postfix list on calcStack. Values are pushed after their parameter is resolved;
		/// each operator or function pops its operands and pushes its result. Returns false when an
		/// operator lacks operands. Check mode, used by CheckSingleValue, stays silent about
		/// unknown operators and doesn't fail on placeholder steps. An unresolved parameter is
		/// reported but still pushed, so evaluation goes on with whatever value it holds.
		/// </summary>
		private bool CalculateLevel(Stack<CalcValue> calcStack, List<CalcValue> stepList, ResolveParamFct paramResolver, bool checkmode)
		{
			bool ok = true;

			foreach (CalcValue step in stepList)
				if (step.IsValue)
				{
					if (step.ParamName != null && paramResolver != null && !paramResolver(step.ParamName, step))
						this.ReportMessage("Invalid parameter name: " + step.ParamName);

					calcStack.Push(step);
				}
				else
				{
					ICalculatorFunction fu = GetFunction(step.OpOrFu);
					if (fu == null)
					{
						if (!checkmode)
							this.ReportMessage("Invalid operator: " + step.OpOrFu);
					}
					else if (!Calculate(calcStack, fu, !((step.Flags & CalcValue.CVFlags.PrintBrackets) == 0)))
					{
						if (step.OpOrFu != Calculator.OP_MISSIING || !checkmode)
							ok = false;
					}
				}

			return ok;
		}

		/// <summary>
		/// Evaluates a level in check mode without resolving parameters. It is true only if exactly
		/// one value results; for example, a level holding 1, 2 leaves two values and fails.
		/// </summary>
		private bool CheckSingleValue(List<CalcValue> stepList)
		{
			Stack<CalcValue> calcStack = new Stack<CalcValue>();

			bool ok = CalculateLevel(calcStack, stepList, null, true);

			if (ok)
				if (calcStack.Count != 1)
					ok = false;
				else
				{
					CalcValue r = calcStack.Peek();
					ok = r.IsValue;
				}

			return ok;
		}

		/// <summary>
		/// Pops the operands so the deepest one becomes the first argument: with 20 and 40 on the
		/// stack, / yields 20 / 40 = 0.5. Missing operands become NaN values and make the return
		/// false, but a result is always pushed. Operators build infix formulas, wrapped in
		/// parentheses when printBrackets is set. Other functions print as Name(a,b).
		/// </summary>
		private static bool Calculate(Stack<CalcValue> calcStack, ICalculatorFunction fct, bool printBrackets)
		{
			bool ok = true;

			int paramCount = fct.ParamCount;
			CalcValue[] cvArray = new CalcValue[paramCount];
			int i;
			for (i = paramCount - 1; i >= 0; i--)
			{
				if (calcStack.Count > 0)
					cvArray[i] = calcStack.Pop();
				else
				{
					ok = false;
					cvArray[i] = new CalcValue();
				}
			}

			CalcValue[] dArray = new CalcValue[paramCount];

			for (i = 0; i < paramCount; i++)
				dArray[i] = cvArray[i];

			CalcValue target = fct.Calulate(dArray);

			string fname = fct.Name;
			bool isOp = fname == Calculator.OP_ADD || fname == Calculator.OP_SUB
					|| fname == Calculator.OP_MUL || fname == Calculator.OP_DIV
					|| fname == Calculator.OP_MISSIING;

			if (isOp)
			{
				if (printBrackets)
					target._Formula = "(" + cvArray[0].Formula + " " + fname + " " + cvArray[1].Formula + ")";
				else
					target._Formula = cvArray[0].Formula + " " + fname + " " + cvArray[1].Formula;

			}
			else
			{
				StringBuilder sb = new StringBuilder();

				sb.Append(fct.Name);
				sb.Append("(");

				for (int o = 0; o < paramCount; o++)
				{
					if (o > 0)
						sb.Append(",");

					sb.Append(cvArray[o].Formula);
				}

				sb.Append(")");
				target._Formula = sb.ToString();
			}

			calcStack.Push(target);

			return ok;
		}

		/// <summary>
		/// Works only with AllowDebugOutput. It traces the token, then every level from the top
		/// down, numbered from the stack size. Within a level, steps are separated by |, waiting
		/// steps are marked with ?, and any pending operator is shown last.
		/// </summary>
		private void WriteDebugStack(string currentToken)
		{
			if (AllowDebugOutput)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("\"");
				sb.Append(currentToken);
				sb.Append("\":");
				int i = 0;
				foreach (BracketContent content in this._CalcLevels)
				{
					if (i > 0)
						sb.Append(", ");

					sb.Append(" lvl");
					sb.Append(_CalcLevels.Count - i);
					i++;
					sb.Append(": ");

					int sc = 0;
					foreach (CalcValue step in content.Steps)
					{
						if (sc > 0)
							sb.Append("|");

						sc++;
						
						if( (step.Flags & CalcValue.CVFlags.WaitingForClosingBracket) !=0)
							sb.Append("?");
						sb.Append(step.ToString());
					}
				}

				if (_PendingOperator != null)
				{
					sb.Append(", pending: ");
					sb.Append(_PendingOperator);
				}

				Tracing.Trace(this._SessionId, Tracing.Keys.Calculate, "CalcStack", sb.ToString());
			} // if debug-output

		}


		/// <summary>
		/// Only formulas that pass Check are parsed again and calculated with the constructor's
		/// resolver. The value and formula are stored, and a null result leaves the case at NaN.
		/// </summary>
		private void RunSelfTest(TestCase tc)
		{
			this.WriteDebugStack("===>> " + tc.Src);

			string err = this.Check(tc.Src);
			if (err == null)
			{
				this.Clear();
				this.Parse(tc.Src);
				CalcValue result = this.Calculate();


				if (result != null)
				{
					tc.CalculatedValue = result.Value;
					tc.ParsedFormula = result.Formula;
				}
			}
			else
				tc.ParseError = err;
		}

		/// <summary>
		/// One bracket level: its postfix steps, an optional function applied to them on closing,
		/// and whether the user wrote it or AddOperator inserted it for precedence.
		/// </summary>
		internal class BracketContent
		{
			internal BracketTypes BracketType;

			/// <summary>
			/// not null if the steps of the step-list need to be resolved
			/// by a function
			/// </summary>
			internal ICalculatorFunction Function;

			
			internal enum BracketTypes
			{
				User = 0,
				AutoCalOrder = 1,
				/// <summary>
				/// All bits are set, so the mask test in CloseAutoBrackets matches every non-user
				/// type.
				/// </summary>
				AllAuto = -1
			}

			internal List<CalcValue> Steps = new List<CalcValue>();
		}

		/// <summary>
		/// One postfix step. It is a value (number, literal or parameter) when OpOrFu is empty, and
		/// otherwise an operator or function name.
		/// </summary>
		public class CalcValue
		{

			internal CVFlags Flags;

			/// <summary>
			/// Constant given like a literal.
			/// </summary>
			public string ValueStr;

			/// <summary>
			/// NaN means no numeric value yet, as for an unresolved parameter or a literal.
			/// </summary>
			public double Value = double.NaN;

			public string ParamName;

			internal string OpOrFu;

			public enum CVFlags
			{
				/// <summary>
				/// Set on an operator parked in a parent level until the bracket after it closes.
				/// </summary>
				WaitingForClosingBracket = 1,
				PrintBrackets = 2, // priorization of steps was changed, but the expression has to printed correctly
				/// <summary>
				/// Set on steps moved out of a closed level; AddOperator does not reorder them.
				/// </summary>
				Finished = 8,
			}

			public string Source;

			public bool IsOperator
			{
				get
				{
					return OpOrFu == Calculator.OP_ADD
						|| OpOrFu == Calculator.OP_SUB
						|| OpOrFu == Calculator.OP_MUL
						|| OpOrFu == Calculator.OP_DIV
						|| OpOrFu == Calculator.OP_MISSIING;
				}
			}

			public bool IsValue
			{
				get
				{
					return String.IsNullOrEmpty(this.OpOrFu);
				}
			}

			internal string _Formula;

			/// <summary>
			/// Prefers a formula built during calculation, then the number, then a literal (quoted
			/// unless it has a parameter name), then the parameter name, then the source, and [?]
			/// last. Once a resolver has set a parameter's value, the number is shown instead of
			/// its name.
			/// </summary>
			public string Formula
			{
				get
				{

					if (this._Formula != null)
						return this._Formula;

					if (!double.IsNaN(this.Value))
						return this.Value.ToString();

					if (this.ValueStr != null)
					{
						if (this.ParamName == null)
							return '\"' + this.ValueStr + '\"';

						return this.ValueStr;
					}

					if (this.ParamName != null)
						return this.ParamName;

					if (this.Source != null)
						return "[" + this.Source + "]?";


					return "[?]";
				}
			}
			/// <summary>
			/// Used by the debug trace: it gives the operator name or the number, which is NaN for
			/// unresolved parameters.
			/// </summary>
			public override string ToString()
			{
				if (!String.IsNullOrEmpty(this.OpOrFu))
					return this.OpOrFu;

				return this.Value.ToString();
			}
		}

	}
}
