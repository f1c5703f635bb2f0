/*
 * Runs syntactic grammars over the text units of a text and turns the resulting solutions into
 * annotations, and also generates inflected and derived forms of lexical entries from paradigm
 * graphs. ApplyAllGrammars walks the grammars in synGrms level by level and, for each one, calls
 * New_SyntacticParsing. That method scans every text unit, collects solutions, and hands them back
 * to be merged into annotations and added through AddSyntax. Offsets inside a text unit are stored
 * as character offset times 100, so code here divides or multiplies by 100 whenever it switches
 * between the two. InflectAndDerive, InflectSolutions and GetInflectionalParadigms share the
 * paradigms table and prepare each Gram lazily. ComputeDerivations may replace the engine2 field
 * before using it.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Runtime.Serialization.Formatters.Soap;

namespace Allaria
{
    public partial class Engine
    {
		/// <summary>
		/// Applies a syntactic grammar to the text in a corpus
		/// </summary>
		/// <param name="text">text to parse</param>
		/// <param name="grammar">grammar to apply</param>
		/// <returns></returns>
		internal TheSolutions New_SyntacticParsing ( Corpus corpus, Ntext text, ArrayList annotations, Grammar grammar , bool isAnFst , char cm , int limitation , bool keepLexemesInSolution , bool enforcecompletexrefs , out bool thereisunamb , out string errmessage ) 
		{
			// The out parameters are set first so that they hold a value on every early return
			// below; errmessage is then overwritten by each New_ProcessConstraints call.
			errmessage = null;

    		// One list of recursive calls is shared by every SyntaxMatch call over the whole text,
    		// across all text units and positions.
    		ArrayList recursivecalls = new ArrayList();
			// finalans stays null until the first solution is kept, so a text with no match yields
			// null rather than an empty set.
			TheSolutions finalans = null;
			thereisunamb=false;
			bool stop = false;
			// nbsols counts solutions kept across all text units and is compared with limitation;
			// beg and input are reassigned for each token.
			int nbsols = 0 , beg;
			string input;

			// start by getting the Main graph
			Gram maingram = ( Gram )grammar.Grams [ "Main" ] ;

			// Without a graph named "Main" in the grammar, nothing is parsed and the caller gets
			// null.
			if ( maingram == null ) return null ; // not sure what to do but should never happen!

			MatchType typeofmatch;
            // 'A' and 'X' both mean keep all matches, 'S' keeps the shortest and 'L' the longest;
            // any other character returns null before scanning. SyntaxMatch is always called with
            // ALL, and this choice only drives the KeepLongest/KeepShortest filtering further
            // down.
            if ( cm == 'A' ) typeofmatch = MatchType.ALL ;
            else if ( cm == 'S' ) typeofmatch = MatchType.SHORTEST ;
            else if ( cm == 'L' ) typeofmatch = MatchType.LONGEST ;
            else if ( cm == 'X' ) typeofmatch = MatchType.ALL ;
            else return null;

			// The text's lasttunb marker is reset before the scan starts.
			text.mft.lasttunb = 0;

			// Text units are numbered from 1, so entry 0 of tuAddresses is not scanned; the loop
			// also ends early once the solution limit sets stop.
			for ( int num = 1 ; num <= text.mft.tuAddresses.Length - 1 && !stop ; num++ ) 
			{
				int tuBeginningAddress = text.mft.tuAddresses[ num ] ;
				// CurrentLine holds only this unit's text, so every pos, beg and newbeg below is
				// relative to the unit's start in text.buffer.
				CurrentLine = text.buffer.Substring( tuBeginningAddress ,text.mft.tuLengths[ num ] ) ;

				// Keeps the count of solutions from earlier units (or -1 if there are none yet) so
				// that alreadythere can be told where this unit's solutions begin.
				int nbprevioussols = -1 ;

				if ( finalans != null ) nbprevioussols = finalans.list.Count;

				// current position
				int pos = 0;
				// Each pass of this loop consumes either one whitespace character or one token,
				// then tries the grammar at that token's start.
				while ( pos < CurrentLine.Length && !stop ) 
				{
					// set flag at the beginning of the line
					bool offsetZero= pos==0;

					// Whitespace is skipped one character at a time; offsetZero is true only for a
					// token starting at the unit's very first character.
					if ( char.IsWhiteSpace( CurrentLine[ pos ] ) ) pos++;
					else 
					{
						beg = pos;
						// newbeg is the scaled position, for example beg 7 gives 700. The two low
						// digits form a sub-position that newbeg++ advances while pos stays put,
						// and newbeg / 100 recovers the character offset.
						int newbeg = beg * 100;
						// Asian letters are single chars while all letters 
						// are analyzed as a whole
						if ( !this.Lan.AsianTokenizer && Language.IsLetter ( CurrentLine[ pos ] ) ) 
						{
							// With a non-Asian tokenizer, a whole run of letters becomes one input
							// token; with an Asian tokenizer each letter stays a single character.
							pos++;
							while ( pos < CurrentLine.Length && Language.IsLetter ( CurrentLine[ pos ] ) ) pos++;
							input = CurrentLine.Substring ( beg , pos - beg ) ;
						} // else if in XML mode and the char is < look for the next >
						else if ( text.XmlNodes != null && CurrentLine[ beg ]=='<' ) 
						{
							// In XML mode a complete tag from '<' to '>' is skipped without any
							// parsing, because the continue goes straight back to the outer scan.
							pos++;
							while ( pos < CurrentLine.Length && CurrentLine[ pos ] != '>' ) pos++;
							if ( pos < CurrentLine.Length ) 
							{
								// skip the whole XML tag
								pos++;
								input = CurrentLine.Substring ( beg , pos - beg ) ;
								continue;
							}
							// With no closing '>' in the unit, only the '<' is consumed and
							// treated as a one-character token.
							pos = beg + 1;
							input = CurrentLine.Substring ( beg , 1 );
						} 
						else 
						{
							// Any other character, such as a digit or punctuation mark, is a
							// one-character token.
							pos++;
							input = CurrentLine.Substring ( beg , 1 ) ;
						}

						// while at this location i find something interesting 
						while ( true ) 
						{
							// FIRSTS mode: for all symbols (except START) mark the input vector if 
							// the first input symbol can statr this symbol 
							if ( isAnFst && maingram.GFirsts != null && maingram.GFirsts[0] != null )
							{
								// If the first-symbol table of Main says this token cannot start a
								// match, the position is abandoned without calling SyntaxMatch and
								// the avoidance counter goes up.
								if ( !((GrammarFirst )maingram.GFirsts[0]).Match ( input , offsetZero ) )
								{
									grammar.profnbofavoidances++;
									break;
								}
							}
							// here's the real stuff: try to parse from this location
							ArrayList lengths , positions , outputs  , variables;
							// SyntaxMatch fills four parallel lists, each indexed by match number:
							// lengths in scaled units, positions, variables and outputs.
							int nbmatches = grammar.SyntaxMatch( CurrentLine ,  newbeg ,  num ,   text.mft , annotations , maingram , isAnFst , out lengths , out positions , out variables ,out outputs , MatchType.ALL , true , text.XmlNodes != null , recursivecalls );

                            // FILTER THOSE OCCURRENCES THAT DO NOT CORRESPOND TO AT LEAST ONE COMPLETE 
							// XREF IF enforcecompletexrefs IS SET.
							if ( nbmatches > 0 && enforcecompletexrefs ) nbmatches=FilterXrefs(lengths,positions,variables,outputs);

							bool excludeset;
							int versus;

							// Each match is re-expanded here. DeleteONCE cleans its output, then
							// New_ProcessConstraints may return several processed outputs, each of
							// which becomes its own solution sharing the match's position, length
							// and variables. A match whose constraints fail contributes nothing.
							if ( nbmatches > 0 )
							{
								ArrayList newpositions = new ArrayList();
								ArrayList newoutputs = new ArrayList();
								ArrayList newlengths = new ArrayList();
								ArrayList newvariables = new ArrayList();

								for ( int ires = 0 ; ires < lengths.Count ; ires++ )
								{
									ArrayList output = ( ArrayList )outputs[ ires ];
									DeleteONCE ( output );
									// end is in the same scaled units as newbeg; for example 700
									// plus a length of 1200 gives 1900.
									int end = newbeg + ( int )lengths[ ires ] ; 

									ArrayList processedoutputs;
									// The constraint processor receives a list that starts with a
									// single empty Hashtable and is passed by ref.
									ArrayList dsa = new ArrayList ();
									dsa.Add ( new Hashtable() );
									if ( New_ProcessConstraints ( CurrentLine , text.mft , annotations , num , grammar , ( ArrayList )positions[ ires ] , end , ( ArrayList )variables[ ires ] , newbeg , output , out processedoutputs , ref dsa , 0 , out errmessage ) ) 
									{
										for ( int is2 = 0 ; is2 < processedoutputs.Count ; is2++ )
										{
											output = ( ArrayList )processedoutputs[ is2 ];
											ProcessELCSFVariables ( output , "" );
											DeleteAllLUsFromOutput ( output );

											newpositions.Add ( positions [ ires ] );
											newoutputs.Add ( processedoutputs[ is2 ] );
											newlengths.Add ( lengths[ ires ] );
											newvariables.Add ( variables[ ires ] );
										}
									}
								}

								// The solutions that passed the constraints, one per processed
								// output, replace those that SyntaxMatch found.
								positions = ( ArrayList )newpositions.Clone ();
								outputs = ( ArrayList )newoutputs.Clone();
								lengths = ( ArrayList )newlengths.Clone();
								variables = ( ArrayList )newvariables.Clone();

								// we must double check, to treat the case where 
								// the solution was eliminated by constraints
								nbmatches = outputs.Count;

							} // end of if check for no solutions

							// filter solutions with EXCLUDE specs.
							excludeset = false;
							// versus is the scaled jump distance used after matching; the filters
							// below may set it together with excludeset.
							versus = 0;

							// filter those occurrences that correspond to an exclude condition
							if ( nbmatches > 0 ) nbmatches = FilterExclude ( lengths , positions , variables , outputs , out excludeset , out versus );
							// filter those occurrences that correspond to inconsistent outputs: this is essential for non-Presco strategies
							if ( nbmatches > 0 ) nbmatches = FilterInconsistentOnes ( lengths , positions , variables , outputs );
							// filter those that are not unambiguus
							if ( nbmatches > 0 )  
							{
								// thereisunamb is also an out parameter of this method, so the
								// caller sees the value from the last position that reached this
								// filter.
								nbmatches = FilterUnamb ( lengths , positions , variables , outputs , out thereisunamb , out versus );
								if ( thereisunamb ) excludeset = true;
							}
							
							if ( nbmatches > 0 )
							{
								// LONGEST and SHORTEST reduce the matches to the kept length and
								// always set excludeset, so that the scan jumps past the match
								// instead of retrying inside it.
								if ( typeofmatch == MatchType.LONGEST ) 
								{
									if ( nbmatches > 1 ) nbmatches = KeepLongest ( lengths , positions , variables , outputs );
									excludeset = true ;
									versus = ( int )lengths[ 0 ];
								} 
								else if ( typeofmatch == MatchType.SHORTEST ) 
								{
									if ( nbmatches > 1 ) nbmatches = KeepShortest ( lengths , positions , variables , outputs );
									excludeset = true ;
									versus = ( int )lengths[ 0 ];
								}

								// Adds each surviving match to finalans, stopping as soon as stop
								// is set by the limit.
								for (  int isol = 0 ; !stop && isol < lengths.Count ; isol++ )
								{
									// A zero-length match ends the whole parse at once and returns
									// null, discarding every solution collected so far.
									if ( ( int )lengths[ isol ] == 0 ) return null;
									// With excludeset, versus ends up as the length of the last
									// solution in the list, and that length is the jump used
									// below.
									if ( excludeset ) versus = ( int )lengths[ isol ];
									if ( finalans == null ) finalans = new TheSolutions();

									ArrayList t = ( ArrayList )outputs[ isol ];
									// Keeping lexemes merges the variables' lexemes into the
									// output before the duplicate check, so outputs that differ
									// only by lexeme remain separate solutions.
									if ( keepLexemesInSolution ) 
									{
										ArrayList tt = MergeOutputWithLexemes ( t , ( ArrayList )variables[ isol ] );
										if ( alreadythere (  finalans , nbprevioussols, num , newbeg , ( int )lengths[ isol ] , ( ArrayList )positions[ isol ] ,  tt ) )continue ;
										finalans.AddASolution( num , newbeg , ( int )lengths[ isol ] , ( ArrayList )positions[ isol ] ,  tt );
										nbsols++;
										// A limitation of -1 means no limit; otherwise scanning
										// stops once nbsols exceeds it, so a limit of 5 keeps 6
										// solutions.
										if ( limitation != -1 && nbsols > limitation )
										{
											stop = true;
											break; //ok...
										}
									} 
									else // we take it without the lexemes: merge the outputs that are the same with different lexemes
									{
										// Without lexemes, a solution that alreadythere reports as
										// present is dropped and not counted toward the limit.
										if ( !alreadythere (  finalans , nbprevioussols , num , newbeg , ( int )lengths[ isol ] , ( ArrayList )positions[ isol ] , t ) )
										{
											finalans.AddASolution( num , newbeg , ( int )lengths[ isol ] , ( ArrayList )positions[ isol ] ,  t );
											nbsols++;
											if ( limitation != -1 && nbsols > limitation ) 
											{
												stop = true;
												break; 
											}
										}
									}
								} // for each solution found by SyntaxMatch
							} // if something was found
                            
							// When excludeset is on, newbeg jumps by a match length, for example
							// 700 + 1200 = 1900, giving beg 19. If that reaches or passes pos, pos
							// moves there and the scan resumes from it; if it is still behind pos,
							// matching retries at the new sub-position of the same token.
							if ( excludeset ) 
							{
								// When unambiguous solutions exist, the jump uses the length of
								// the output with the fewest elements; on a tie the earliest one
								// wins.
								if ( nbmatches > 0 && thereisunamb ) 
								{
									// find the solution with the smallest number of lexical units and skip the amount of words in this solution
									ArrayList solution = ( ArrayList )outputs[ 0 ];
									int fewest = solution.Count;
									int ifewest = 0;
									for ( int i = 1 ; i < outputs.Count ; i++ ) 
									{
										solution = ( ArrayList )outputs[ i ];
										if ( solution.Count < fewest ) 
										{
											fewest = solution.Count;
											ifewest = i;
										}
									}
									newbeg += ( int )lengths[ ifewest ];
									beg = newbeg / 100;
									if ( beg >= pos ) 
									{
										if ( beg > pos ) 
										{
											pos = beg;
										} 
										break;
									} 
									else 
									{
										continue;
									}
								} 
								else 
								{
									// In every other case the jump uses versus, which was set by
									// the filters or by the solution loop.
									newbeg += versus;
									beg = newbeg / 100;
									if ( beg >= pos ) 
									{
										if ( beg > pos ) 
										{
											pos = beg;
										} 
										break;
									} 
									else 
									{
										continue;
									}
								}
							}
							
							// jump to the first non whitespace then to next BO (after SyntaxMatch FOUND something), to
							// next starting position (in greedy mode) 
							// to next index in TransNdx if there are no solutions (this is what was definitely missing...)

							// let's get out if there's nothing to look for
							if ( !text.mft.ThereAreLexs( num , newbeg + 1 ) ) break;
							// No jump happened, so if lexical units remain after newbeg the next
							// sub-position is tried; otherwise the check just above has already
							// left the loop and the outer scan continues from pos.
							newbeg++ ;
						} // for each starting point in the current TU
					}
				}
			} // for each TU

			// This is null when no solution was kept; otherwise it holds every solution from every
			// unit, in scan order.
			return finalans ;
		} // SyntacticParsing


		///////////////////////////////

		internal static ArrayList Rel2Abs ( ArrayList reladdressesL , long tuBeginningAddress ) 
		{
    		// Converts scaled offsets relative to a unit into absolute buffer offsets. Integer
    		// division drops the sub-position, so 1250 with a unit start of 300 gives 312.
    		ArrayList retval = new ArrayList();
			for ( int j = 0 ; j < reladdressesL.Count ; j++ ) 
			{
				// The cast to int truncates the long unit start.
				int newj = ( int )reladdressesL[ j ] / 100 + ( int )tuBeginningAddress;
				retval.Add( newj );
			}
			return retval;
		}

		/////////////////////////////////////////////

		/// <summary>
		/// This procedure applies all syntactic grammars according to the
		/// -square or -circularity ntag and the annotations generated by the lexical analysis
		/// </summary>
		/// <param name="text">Text to analyze</param>
		/// <param name="annotations">List of annotations</param>
		/// <returns>Returns false if the procedure must be exited as soon as possible</returns>
		internal bool ApplyAllGrammars( Corpus corpus , Ntext mytext , ArrayList annotations , int startingpoint ) 
		{
			// isXml and the phrase table come from the corpus when one is given, otherwise from
			// the text; hPhrasesC stays null for a single text.
			bool isXml;
			Hashtable hPhrasesC;

			if ( corpus!=null ) 
			{
				hPhrasesC = corpus.hPhrases;
				isXml = corpus.XmlNodes!=null;
			} 
			else 
			{
				hPhrasesC=null;
				isXml = mytext.XmlNodes != null;
			}

			// The method returns false only when there are no syntactic grammars; otherwise it
			// returns true after running them all.
			if ( this.synGrms==null || this.synGrms.Count == 0 ) return false; // nothing to do

			// synGrms is a flat list of triples (grammar, level, match mode). Grammars run in
			// level order 0 to 99, and in list order within a level, so each later grammar sees
			// the annotations added by the earlier ones. A level outside 0 to 99 never runs.
			for ( int level = 0 ; level < 100 ; level++ ) 
			{
				for ( int i = 0 ; i < this.synGrms.Count ; i += 3 ) 
				{
					Grammar grm = ( Grammar )this.synGrms[ i ];
					if ( ( int )this.synGrms[ i + 1 ] == level ) 
					{
						char matchmode = ( char )this.synGrms[ i + 2 ] ;
						string errmessage;
						bool thereisunamb;
						// Uses the first-symbol check, no solution limit, outputs without lexemes,
						// and only solutions that complete their cross references.
						TheSolutions sols = this.New_SyntacticParsing( corpus , mytext , annotations , grm , true , matchmode , -1 , false , true , out thereisunamb , out errmessage );

						if ( sols != null && sols.list.Count != 0 )
						{
							for ( int j = 0 ; j < sols.list.Count ; j++ ) 
							{
								int tuNumber = sols.GetTunb( j );
								int startpos = sols.GetBegAddress( j );
								// startpos is the scaled start inside the unit; tustart and tuend
								// are absolute buffer offsets. For example startpos 500 and length
								// 800 at a unit start of 300 give 305 and 313.
								int tustart = startpos / 100 + mytext.mft.tuAddresses[ tuNumber ];
								int tuend = tustart + sols.GetLength( j ) / 100;
								ArrayList input = sols.GetInput( j );
								ArrayList output = sols.GetOutput( j );

								// From index 4 onward, merged holds triples of (scaled start, info
								// string, scaled end), relative to the unit.
								ArrayList merged = this.MergeIntoAnnotations(
									mytext.buffer , tuNumber ,
									mytext.mft.tuAddresses[ tuNumber ] , 
									tustart , tuend , input , output , false );

								if ( merged != null ) 
								{
									// The annotation count is taken before this solution adds
									// anything, and it is used to label the solution's XREF
									// annotations.
									int nbannotations;
									if ( corpus==null ) 
									{
										nbannotations = mytext.annotations.Count;
									} 
									else 
									{
										nbannotations = corpus.annotations.Count;
									}

									// if there are more than one XREF ANNOTATION WITH THE SAME SPAN then RESET THE AMBIGUITY BITS
									for ( int k = 4 ; k < merged.Count; k += 3 ) 
									{
										// This first pass only acts on zero-length entries. Those
										// entries filter the unit's transitions at their offset
										// instead of adding an annotation.
										int begin = ( int )merged[ k ];

										tustart = begin / 100 + mytext.mft.tuAddresses[ tuNumber ];
										// When the start is moved past spaces, the offset is
										// rebuilt from the moved position and loses its
										// sub-position; for example a unit start of 300 and a
										// moved start of 305 give 500.
										bool moved = MoveBegAddressOutOfSpaces ( mytext.buffer , isXml , ref tustart );
										int newOffs = begin;
										if ( moved ) newOffs = (tustart - mytext.mft.tuAddresses[ tuNumber ]) * 100;
										
										string info = ( string )merged[ k + 1 ];
										int end = ( int )merged[ k + 2 ];

										if ( begin != end ) continue;
										
										int howmany = 1;

										// Looks for another solution in the same unit, with the
										// same start, whose end equals this entry's end. The early
										// break and continue statements rely on solutions being
										// ordered by unit number and then by start address.
										for ( int other = 0 ; other < sols.list.Count ; other ++ ) 
										{
											int othertu = sols.GetTunb( other );
											if ( othertu < tuNumber ) continue;
											if ( othertu > tuNumber ) break;

											if ( other == j ) continue;
											int otherbeg = sols.GetBegAddress( other );
											if ( otherbeg < startpos ) continue;
											if ( otherbeg > startpos ) break;
											if ( sols.GetLength ( other ) + otherbeg != end ) 
											{
												continue;
											}
											howmany ++;
											break;
										}
										
										// Filtering only happens when this solution is the only
										// one covering that span.
										if ( howmany != 1 ) continue;
										
										bool xrefs;
										// Removing transitions may leave orphans, which are then
										// removed; if FilterTransitions reports cross references,
										// inconsistent ones are filtered as well.
										int nbremoved = mytext.mft.FilterTransitions ( annotations , tuNumber , newOffs , info , out xrefs );
										
										if ( nbremoved > 0 ) nbremoved += mytext.mft.RemoveOrphans ( tuNumber );
										if ( xrefs ) nbremoved += mytext.mft.FilterInconsistentXrefs ( annotations , tuNumber );
									}

									// exhaustively count the number of XREF annots
									int nbxrefs = 0;
									for ( int k = 4 ; k < merged.Count; k += 3 ) 
									{
										string s = ( string )merged[ k + 1 ] ;
										if ( s!=null && s.IndexOf( "XREF" )!=-1 ) nbxrefs++;
									}

									// The second pass adds one annotation for each entry with a
									// non-empty span, using the cleaned surface text of that span.
									for ( int k = 4 ; k < merged.Count; k += 3 ) 
									{
										int begin = ( int )merged[ k ];
										tustart = begin / 100 + mytext.mft.tuAddresses[ tuNumber ];

										bool moved = MoveBegAddressOutOfSpaces ( mytext.buffer , isXml , ref tustart );
										int offstart = begin;
										if ( moved ) offstart = (tustart - mytext.mft.tuAddresses[ tuNumber ]) * 100;
										
										string baseinfos = ( string )merged[ k + 1 ] ;
										int end = ( int )merged[ k + 2 ] ;
										tuend = end / 100 + mytext.mft.tuAddresses[ tuNumber ] ;

										if ( begin < end  ) 
										{
											string current = Dictionary.CleanupText( mytext.buffer.Substring( tustart , tuend - tustart ) , isXml );

											if ( baseinfos!=null && baseinfos.IndexOf ( "XREF" )!=-1 ) 
											{
												// Every XREF in the info gets the same label, built
												// from the annotation count and the solution's XREF
												// total; for example 120 and 2 give "XREF=120.2".
												baseinfos = baseinfos.Replace ( "XREF" , "XREF=" + nbannotations.ToString () + "." + nbxrefs.ToString() );
											}

											// Strips the outer angle brackets and keeps nested
											// ones: "<A<b>c>" becomes "A<b>c", because only the
											// '>' that brings the depth back to zero is dropped.
											if ( baseinfos.Length > 0 && baseinfos[ 0 ] == '<' ) 
											{
												StringBuilder newbaseinfos = new StringBuilder();
												int depth = 1;
												for ( int ichar = 1 ; ichar < baseinfos.Length ; ichar++ ) 
												{
													if ( depth == 1 &&  baseinfos[ ichar ] == '>' ) 
													{
														depth--;
														continue;
													}
													if ( baseinfos[ ichar ] == '<' ) depth++;
													if ( baseinfos[ ichar ] == '>' ) depth--;
													newbaseinfos.Append ( baseinfos[ ichar ] );
												}
												baseinfos = newbaseinfos.ToString();
											}
                                            
											// Info that contains a comma is already a full lexical
											// line; the span's text is put in front of it unless
											// that text is empty.
											if ( baseinfos.IndexOf ( ',' ) != -1 ) // not a real nbJ constraint-defined tags with DELAF info
											{
												if ( current == "" ) 
												{
													AddSyntax ( annotations , hPhrasesC , mytext.hPhrases , baseinfos , mytext.mft , tuNumber , offstart , end , false );
												} 
												else 
												{
													AddSyntax ( annotations , hPhrasesC , mytext.hPhrases , current + "," + baseinfos , mytext.mft , tuNumber , offstart , end , false );
												}
											} 
											else // it's an nbJ element
											{
												// Otherwise the line is built as text,SYNTAX,info;
												// if ParseDELAF rejects it, the span is annotated as
												// text,INVALIDLEXEME instead.
												string myentry,mylemma,mycategory;
												if ( Dictionary.ParseDELAF ( current + ",SYNTAX," + baseinfos , out myentry , out mylemma , out mycategory ) ) 
												{
													AddSyntax ( annotations , hPhrasesC , mytext.hPhrases , current + ",SYNTAX," + baseinfos , mytext.mft , tuNumber , offstart , end , false );
												} 
												else 
												{
													AddSyntax ( annotations , hPhrasesC , mytext.hPhrases , current + ",INVALIDLEXEME" , mytext.mft , tuNumber , offstart , end , false );
												}
											}
										}
									}
								}
							} // for each solution
						} // got solutions?
					} // synGrms[i+1]==level
				} // for each synGrm
			} // for each circularity level

			return true;
		} // engine.ApplySyntact..


		///////////////////////////////////////////////////////////////////

		// combines all features into one string to be inflected/derived
		private string CombineAllFeatures ( string[] alloriginalfeatures ) 
		{
			// Returns "" for null or empty input; otherwise each feature is prefixed with '+', so
			// {"N","Hum"} gives "+N+Hum".
			if ( alloriginalfeatures == null || alloriginalfeatures.Length == 0 ) return "";
			StringBuilder msg = new StringBuilder();
			foreach ( string s in alloriginalfeatures ) msg.Append ( "+" + s );
			return msg.ToString();
		}

		//////////////////////////////////////////////

		// called from computederiv - gets all the FLX or DRV specified and does its job
		private ArrayList InflectAndDerive ( string entry , string lemma , string category , string[] alloriginalfeatures ) 
		{
			// results starts null and is passed by ref to every NormalizeLexicalEntry call, so the
			// method returns whatever list those calls leave, which may be null.
			ArrayList results = null;
			
			// add the original (could be a no/semantic word for example)

			Dictionary.NormalizeLexicalEntry ( entry + "," + lemma + "," + category + CombineAllFeatures( alloriginalfeatures ) , this , ref results );

			// strip off the syntactic and nonword tags which should not be sent to the inflector
			string [] newfeats = Dictionary.GetRidOfInflectionalFeatures( alloriginalfeatures , this.prop_inf );

			// An INITIALCATEGORY=X feature replaces the category for every entry added after the
			// original one.
			string initialcategory = Dictionary.LookFor ( "INITIALCATEGORY" , alloriginalfeatures );
			if ( initialcategory != null ) category = initialcategory.Substring( "INITIALCATEGORY=".Length );

			// The FLX paradigm is looked up in the stripped feature set, not in the original
			// features.
			string flx = Dictionary.LookFor ( "FLX" , newfeats );
			string gramname=null ;

			if ( flx != null ) 
			{
				gramname = flx.Substring( "FLX=".Length );

				Gram g = ( Gram  )this.paradigms [ gramname ];
				if ( g != null ) 
				{
					// A paradigm is prepared on first use, when its VocabIn is still null; this
					// same check comes before every Inflect call in this file.
					if ( g.VocabIn == null ) g.PrepareForParsingNoDeterm();

					string[] innames,inflfeats;
					string errmes = null;

					g.Inflect ( Lan, lemma , out innames , out inflfeats , paradigms , out errmes);
					for ( int i = 0 ; i < innames.Length ;i ++ ) 
					{
						// Each inflected form becomes form,lemma,category followed by its
						// inflection features and then the stripped features.
						Dictionary.NormalizeLexicalEntry ( innames[i] + "," + lemma + "," + category + inflfeats[i] +  CombineAllFeatures ( newfeats ) , this , ref results );
					}
				}
			}

			// looping thru all derivations
			string [] drv = Dictionary.LookForAll ( "DRV" , newfeats );
			// With no DRV feature only the original entry and its inflections are returned.
			if ( drv == null ) return results;

			// combine all features except NW
			StringBuilder alltagswithoutnw = new StringBuilder();
			// Every feature except NW is joined here; this string is used only when a derived form
			// is inflected again by a second paradigm.
			foreach ( string s in newfeats ) { if ( s!="NW" ) alltagswithoutnw.Append ( "+" + s ); }

			foreach ( string each in drv ) 
			{

				string drvgramname,drvflxname;
				string theDRVdef = each.Substring( "DRV=".Length );
				// "DRV=D1" derives with D1 and then inflects with the entry's own FLX paradigm,
				// while "DRV=D1:F2" names F2 as that second paradigm.
				int ps = theDRVdef.IndexOf ( ':' );
				if ( ps == -1 ) 
				{
					drvgramname = theDRVdef;
					drvflxname = gramname;
				} 
				else 
				{
					drvgramname = theDRVdef.Substring( 0 , ps );
					drvflxname = theDRVdef.Substring( ps + 1 );
				}

				Gram dg = ( Gram )this.paradigms[ drvgramname ];
				if ( dg != null ) 
				{
					if ( dg.VocabIn == null ) dg.PrepareForParsingNoDeterm();

					string[] names , feats;
					string errmes = null;

					dg.Inflect ( Lan, lemma , out names , out feats , paradigms, out errmes );
					for ( int i = 0 ; i < names.Length ; i++ ) 
					{
						Gram drvflxgram;

						if ( drvflxname == null ) 
						{
							// no second GRAM defined: take the first name and first feature
							string line = names[ i ] + "," + lemma + ",";
							// A leading '+' is dropped from the derived features unless the string
							// is just "+"; the same rule is applied in the branches below.
							if ( feats[ i ].Length > 1 && feats[ i ][ 0 ] == '+' ) 
							{
								line += feats[ i ].Substring( 1 );
							} 
							else 
							{
								line += feats[ i ];
							}
							Dictionary.NormalizeLexicalEntry ( line , this , ref results );
						} 
						else 
						{
							drvflxgram = ( Gram )this.paradigms [ drvflxname ];
							// When a second paradigm is named but missing from paradigms, the
							// derived form is kept with its derived features plus all of the
							// stripped features.
							if ( drvflxgram == null ) 
							{
								// didn't find second paradigm: take the first name and all other features intact
								string line = names[ i ] + "," + lemma + ",";
								if ( feats[ i ].Length > 1 && feats[ i ][ 0 ] == '+' ) 
								{
									line += feats[ i ].Substring( 1 );
								} 
								else 
								{
									line += feats[ i ];
								}
								Dictionary.NormalizeLexicalEntry ( line + CombineAllFeatures( newfeats ) , this , ref results );
							} 
							else // second paradigm found!
							{
								// The derived form itself is inflected by the second paradigm, and
								// each result is listed under the original lemma.
								if ( drvflxgram.VocabIn == null ) drvflxgram.PrepareForParsingNoDeterm();

								string[] newnames , newfeatss;
								drvflxgram.Inflect ( Lan , names[ i ] , out newnames , out newfeatss , paradigms , out errmes );
								if ( newnames != null )
								{
									for ( int k = 0 ; k < newnames.Length ; k++ ) 
									{
										string line = newnames[ k ] + "," + lemma + ",";
										if ( feats[ i ].Length > 1 && feats[ i ][ 0 ] == '+' ) 
										{
											line += feats[ i ].Substring( 1 );
										} 
										else 
										{
											line += feats[ i ];
										}
										// The feature order is derived features, then all tags
										// except NW, then the second paradigm's inflection
										// features.
										line += alltagswithoutnw.ToString() + newfeatss[ k ];
										Dictionary.NormalizeLexicalEntry ( line , this , ref results );
									}
								}
							} // else ...
						} // else
					} // for each name
				} // if derivational graph found
			} // foreach DRV
			// This holds the original entry plus its inflections and derivations, in the order
			// they were generated.
			return results;
		} // InflectAndDerive
		
		////////////////////////////////////
		/// <summary>
		/// Gets the solutions and if any of them has an inflectional or derivational graph, apply it 
		/// to derive a set of inflected forms
		/// </summary>
		/// <param name="sols">Solutions as obtained by MorphLookupAll</param>
		/// <returns></returns>
		internal ArrayList InflectSolutions ( ArrayList sols ) 
		{
			// results is a flat list of pairs: a form followed by its feature string without a
			// leading '+'.
			ArrayList results = new ArrayList();

			// prepare variables to filter similar ones

			ArrayList alllemmas = new ArrayList ();
			ArrayList allcats = new ArrayList ();
			ArrayList allinflgram = new ArrayList ();

			for ( int i = 0 ; i < sols.Count ; i++ )
			{
				// add the original 

				string entry , lemma , category , feats;
				// Solutions that ParseDELAF rejects are skipped entirely.
				if ( Dictionary.ParseDELAF ( ( string )sols[ i ] , out entry , out lemma , out category , out feats ) )
				{
					// it's an inflected/derived form from "inflection mode"
					string flx = Dictionary.LookFor ( "FLX" , feats );

					if ( flx != null ) 
					{
						string gramname = flx.Substring( "FLX=".Length );
						int found = -1 ;

						// Entries sharing a lemma, category and FLX paradigm with an earlier entry
						// are skipped, derivations included, so each such combination is generated
						// only once.
						for ( int j = 0 ; j < alllemmas.Count ; j++ ) 
						{
							if ( lemma == ( string )alllemmas[ j ] && category == ( string )allcats[ j ] && gramname == ( string )allinflgram[ j ] ) 
							{
								found = j ;
								break;
							}
						}

						if ( found != -1 ) continue;
						alllemmas.Add ( lemma );
						allcats.Add ( category );
						allinflgram.Add ( gramname );

						// A paradigm name missing from the table, or mapped to null, skips the
						// rest of this entry, including its derivations.
						if ( !paradigms.ContainsKey ( gramname ) ) continue;

						Gram g = ( Gram  )this.paradigms [ gramname ];
						if ( g == null ) continue;

						if ( g.VocabIn == null ) g.PrepareForParsingNoDeterm();

						string[] innames,inflfeats;
						string errmes = null;

						// Inflection starts from the lemma, while derivation below starts from the
						// entry form.
						g.Inflect ( Lan , lemma , out innames , out inflfeats , paradigms , out errmes);

						for ( int j = 0 ; j < innames.Length ;j ++ ) 
						{
							results.Add( innames[ j ] );
							if ( inflfeats[ j ].Length > 1 && inflfeats[ j ][ 0 ] == '+' ) 

							{
								results.Add( inflfeats[ j ].Substring(1) );
							} 
							else 
							{
								results.Add(inflfeats[ j ]);
							}
						}
					}

					// looping thru all derivations
					string [] drv = Dictionary.LookForAll ( "DRV" , feats );

					if ( drv == null ) continue;

					foreach ( string each in drv ) 
					{
						string drvgramname = null;
						string drvflxname = null;

						string theDRVdef = each.Substring( "DRV=".Length ) ;
						int ps = theDRVdef.IndexOf ( ':' );
						if ( ps == -1 ) 
						{
							drvgramname = theDRVdef;
							// A DRV without ':' falls back to the entry's FLX paradigm for the
							// second inflection, or to none when the entry has no FLX.
							if ( flx != null ) 
							{
								drvflxname = flx.Substring( "FLX=".Length );
							} 
							else 
							{
								drvflxname = null;
							}
						} 
						else 
						{
							drvgramname = theDRVdef.Substring( 0 , ps );
							drvflxname = theDRVdef.Substring( ps + 1 );
						}

						if ( !paradigms.ContainsKey ( drvgramname ) ) continue;

						Gram dg = ( Gram )this.paradigms[ drvgramname ];
						if ( dg == null ) continue;

						if ( dg.VocabIn == null ) dg.PrepareForParsingNoDeterm();

						string[] names;
						string[] feats2;
						string errmes = null ; 

						dg.Inflect ( Lan, entry , out names , out feats2 , paradigms, out errmes );

						if ( names == null || names.Length == 0 ) continue;

						for ( int j = 0 ; j < names.Length ; j++ ) 
						{
							string finalfeats2;
							if ( feats2[ j ].Length > 1 && feats2[ j ][ 0 ] == '+' ) 
							{
								finalfeats2 = feats2[ j ].Substring( 1 );
							} 
							else 
							{
								finalfeats2 = feats2[ j ];
							}

							if ( drvflxname == null ) 
							{
								results.Add( names[ j ] );
								results.Add( finalfeats2 );
							} 
							else 
							{
								Gram drvflxgram = ( Gram )this.paradigms [ drvflxname ];
								if ( drvflxgram != null ) 
								{
									if ( drvflxgram.VocabIn == null ) drvflxgram.PrepareForParsingNoDeterm();

									string[] newnames, newfeatss;
									drvflxgram.Inflect ( Lan , names[ j ] , out newnames , out newfeatss , paradigms , out errmes );

									// When the second paradigm produces nothing for one derived
									// form, only that form is skipped.
									if ( newnames == null || newnames.Length == 0 ) continue;

									for ( int k = 0 ; k < newnames.Length ; k++ ) 
									{
										string theSourceInfl = newfeatss[ k ] ;
										results.Add( newnames[ k ] );
										// Derivation features come first, followed by the second
										// paradigm's inflection features.
										results.Add( finalfeats2 + theSourceInfl );
									}
								}
							}
						}
					}
				}
			} // for each sol
			return results;
		} // InflectSolutions

		////////////////////////////////////////

		private bool included ( string[] forms , string[] set )
		{
			// Returns true when every string in forms occurs in set, compared by value; an empty
			// forms array gives true.
			for ( int i = 0; i < forms.Length; i++ )
			{
				bool yes = false;
				for ( int j = 0 ; j < set.Length ; j++ ) 
				{
					if ( forms[ i ] == set[ j ] ) 
					{
						yes = true;
						break;
					}
				}
				if ( !yes ) return false;
			}
			return true;
		} // included

		/// <summary>
		/// Tries every paradigm on the lemma and keeps those whose generated forms match theForms
		/// as sets, ignoring order and duplicates.
		/// </summary>
		internal ArrayList GetInflectionalParadigms ( Language lan , string lemma , string [] theForms )
		{
			ArrayList results = null;

			foreach ( string gramname in paradigms.Keys ) 
			{
				Gram g = ( Gram  )this.paradigms [ gramname ];
				if ( g != null ) 
				{
					if ( g.VocabIn == null ) g.PrepareForParsingNoDeterm();

					string[] innames , inflfeats;
					string errmes = null;
					g.Inflect ( Lan , lemma , out innames , out inflfeats , paradigms , out errmes);
					// Testing inclusion in both directions checks that the two sets of forms are
					// equal.
					if ( innames != null && included ( theForms , innames ) && included ( innames , theForms ) )
					{
						if ( results == null ) results = new ArrayList ();
						results.Add ( "+FLX=" + gramname );
					}
				}
			}
			// Returns null when no paradigm matches, otherwise one "+FLX=name" string for each
			// matching paradigm.
			return results;
		} // GetInflectionalParadigms



        /// <summary>
        /// Evaluates an operator on a lexeme and returns the resulting strings; on failure it
        /// returns null and sets errmessage. An operator that fits none of the forms below gives an
        /// empty list.
        /// </summary>
        private ArrayList ComputeDerivations ( string op , string lex , out Language lan1 , out string errmessage )
        {
            errmessage = null;

            lan1 = null;
            string myentry2;
            string mylemma2;
            string mycat2;
            string[] myaddfeats2;
            ArrayList outputsOP = new ArrayList();

            // Splits the lexeme symbol into its entry, lemma, category and extra features, which
            // the operators below use.
            if ( !Dictionary.ParseLexemeSymbol( lex , out myentry2 , out mylemma2 , out mycat2 , out myaddfeats2 ) ) 
            {
                errmessage = "<" + lex + ">is not a valid lexeme";
                return null;
            }

            // "_" returns the lemma, while "_xxx" inflects and derives the lexeme and keeps the
            // forms whose information matches xxx.
            if ( op == "_" ) 
            {
                // the lemma itself
                outputsOP.Add( mylemma2 );
            } 
            else if ( op.Length > 1 && op[ 0 ] == '_' ) 
            {
                // inflect/derive the lexeme and keep the forms that match the operator
                ArrayList derived = InflectAndDerive( myentry2 , mylemma2 , mycat2 , myaddfeats2 );
                // Fails when InflectAndDerive returns nothing at all, even before any form is
                // checked against the operator.
                if ( derived == null || derived.Count == 0 ) 
                {
                    errmessage = "Cannot derive " + mylemma2;
                    return null;
                }
                foreach ( object line in derived ) 
                {
                    string[] somefeats;
                    if ( Dictionary.ParseDELAF( ( string )line , out myentry2 , out mylemma2 , out mycat2 , out somefeats ) && LexInfoMatchOperator( mycat2 , somefeats , op.Substring( 1 ) ) ) 
                    {
                        outputsOP.Add( myentry2 );
                    }
                }
            } 
            ////////// added on 3/17/2004: CAT ALL ALLS ALLF $$ \E=foo\w ////////////
            else if ( op.Length > 1 && op[ 0 ] == '$' ) 
            {
                // The text after '$' is split at its first '_' into op2 and the form operator op3,
                // and op2 is then split at '$'. For example "$XX$yy_zz" gives atype "XX",
                // languageIsoName "yy" and op3 "zz".
                string op1 = op.Substring( 1 );
                string op2, op3=null;
                int iunderscore = op1.IndexOf ( '_' );

                if ( iunderscore == -1 ) 
                {
                    op2 = op1;
                    op3 = null;
                } 
                else 
                {
                    op2 = op1.Substring (0,iunderscore);
                    op3 = op1.Substring(iunderscore + 1);
                }

                int idollar = op2.IndexOf( '$' );
                string atype, languageIsoName=null; 

                if ( idollar==-1 ) 
                {
                    atype = op2; 
                    languageIsoName = null;
                } 
                else 
                {
                    atype = op2.Substring( 0 , idollar );
                    languageIsoName = op2.Substring( idollar + 1 );
                }

                // CAT and ENT return the category and the entry, each as a one-element list.
                if (atype == "CAT") 
                {
                    outputsOP.Add( mycat2 );
                    return outputsOP;
                }
                if (atype == "ENT") 
                {
                    outputsOP.Add( myentry2 );
                    return outputsOP;
                }
                // ALL joins every extra feature whose value is neither NW nor FXC into a single
                // "+f1+f2" string.
                if (atype == "ALL") 
                {
                    StringBuilder sb = new StringBuilder();
                    if ( myaddfeats2 != null ) 
                    {
                        for ( int i = 0 ; i < myaddfeats2.Length ; i++ ) 
                        {
                            string addfeature = myaddfeats2[ i ];
                            if ( addfeature == null || addfeature == "" ) continue;
                            string value = Dictionary.GetPropertyValue ( addfeature );
                            if ( value != "NW" && value != "FXC" ) sb.Append ( "+" + addfeature );
                        }
                    }
                    outputsOP.Add( sb.ToString() );
                    return outputsOP;
                }
                // ALLS does the same but keeps only syntactic features.
                if ( atype == "ALLS" ) 
                {
                    StringBuilder sb = new StringBuilder();
                    if ( myaddfeats2 != null ) 
                    {
                        for ( int i = 0 ; i < myaddfeats2.Length ; i++ ) 
                        {
                            string addfeature = myaddfeats2[ i ];
                            if ( addfeature == null || addfeature == "" ) continue;
                            string value = Dictionary.GetPropertyValue( addfeature );
                            if ( IsASyntacticFeature( value ) && value != "NW" && value != "FXC" ) sb.Append ( "+" + addfeature );
                        }
                    }
                    outputsOP.Add( sb.ToString() );
                    return outputsOP;
                }
                // ALLF keeps only inflectional features.
                if ( atype == "ALLF" ) 
                {
                    StringBuilder sb = new StringBuilder();
                    if ( myaddfeats2 != null ) 
                    {
                        for ( int i = 0 ; i < myaddfeats2.Length ; i++ ) 
                        {
                            string addfeature = myaddfeats2[ i ];
                            if ( addfeature == null || addfeature == "" ) continue;
                            string value = Dictionary.GetPropertyValue ( addfeature );
                            if ( IsAnInflectionalFeature( value ) ) sb.Append ( "+" + addfeature );
                        }
                    }
                    outputsOP.Add( sb.ToString() );
                    return outputsOP;
                }

                // Any other atype is taken as a property name, and els collects that property's
                // values from the lexeme's features.
                if ( myaddfeats2 == null ) return outputsOP;

                ArrayList els = new ArrayList();

                foreach ( string propdef in myaddfeats2 ) 
                {
                    string propertyname;
                    string propertyvalue;
                    Dictionary.GetPropertyNameValue( propdef , out propertyname , out propertyvalue );
                    if ( atype == propertyname ) 
                    {
                        els.Add( propertyvalue );
                    }
                }
                if ( els == null ) return outputsOP;

                // With no '_' and no second '$', the property values themselves are the result.
                if ( iunderscore==-1 && idollar==-1 ) 
                {
                    // print all inherent properties
                    outputsOP.AddRange( els );
                    return outputsOP;
                } 
                else 
                {
                    // get the engine for the specified language
                    Language newlan = null;

                    // A two-letter upper-case property name is treated as a language code, and its
                    // lower-case form is used to load a new Language, which is also returned
                    // through lan1.
                    if ( atype.Length == 2 && Char.IsUpper( atype[0] ) && Char.IsUpper( atype[1] ) ) 
                    {
                        newlan = new Language( atype.ToLower() ); 
                        if ( lan1 == null ) lan1 =newlan;
                    }

                    // engine2 is a field, so this assignment changes the engine that the lookups
                    // below use, and it stays set after the method returns.
                    if (newlan==null) 
                    {
                        this.engine2=this;
                        newlan=Lan;
                    } 
                    else 
                    {
                        this.engine2 = new Engine( newlan );
                    }

                    ArrayList myFSTresultsA = null;

                    foreach ( string propval in els ) 
                    {
                        if ( !newlan.AsianTokenizer ) 
                        {
                            // For non-Asian languages, each property value is first looked up as a
                            // simple word and the results are filtered.
                            myFSTresultsA = engine2.LookupAllLexsAndMorphsForSimples( propval , true , null , 0 );
                            if ( myFSTresultsA != null ) 
                            {
                                FilterNonWords( myFSTresultsA );
                                FilterUnamb( myFSTresultsA );
                            }
                        }
                        ArrayList myFSTresultsB = engine2.LookupAllLexsForCompoundsDontFilterSimpleWords( 0 , propval );
                        ArrayList myFSTresults;

                        // Compound lookup results take priority, and the simple-word results are
                        // used only when no compound is found.
                        if ( myFSTresultsB != null && myFSTresultsB.Count > 0) 
                        {
                            FilterNonWords( myFSTresultsB );
                            FilterUnamb( myFSTresultsB );
                            myFSTresults = (ArrayList )myFSTresultsB.Clone();
                        } 
                        else if ( myFSTresultsA != null && myFSTresultsA.Count > 0) 
                        {
                            myFSTresults=( ArrayList )myFSTresultsA.Clone();
                        } 
                        else 
                        {
                            myFSTresults = null;
                        }

                        // A value found in neither lookup stops the whole computation with a
                        // logged error.
                        if ( myFSTresults == null ) 
                        {
                            errmessage = "Cannot find " + propval + " in target language " + newlan.IsoName;
                            ConsoleLog.WriteLog(errmessage);
                            return null;
                        }

                        // The lookup results are stepped through two at a time, and only the first
                        // element of each pair is parsed.
                        for ( int xx = 0 ; xx < myFSTresults.Count ; xx += 2 ) 
                        {
                            if ( Dictionary.ParseDELAF( ( string )myFSTresults[ xx ] , out myentry2 , out mylemma2 , out mycat2 , out myaddfeats2 ) ) 
                            {
                                // With a language suffix after '$', the values of the feature
                                // named by that suffix are collected from each looked-up entry.
                                if ( languageIsoName != null ) 
                                {
                                    ArrayList outputs2 = new ArrayList();
                                    if ( myaddfeats2 != null ) 
                                    {
                                        foreach ( string addfeature in myaddfeats2 ) 
                                        {
                                            string propertyname;
                                            string propertyvalue;
                                            Dictionary.GetPropertyNameValue( addfeature , out propertyname , out propertyvalue );
                                            if ( languageIsoName == propertyname ) 
                                            {
                                                outputs2.Add( propertyvalue );
                                            }
                                        }
                                    }
                                    if ( outputs2 != null ) outputsOP.AddRange( outputs2 );
                                } 
                                else 
                                {
                                    // Otherwise the value is inflected and derived in the target
                                    // engine, and the forms matching op3 are kept.
                                    ArrayList newres = engine2.InflectAndDerive( propval , mylemma2 , mycat2 , myaddfeats2 );
                                    // A failed derivation is only logged, and the loop moves on to
                                    // the next result.
                                    if ( newres == null || newres.Count==0) { 
                                        errmessage = "Cannot derive '" + propval + "' in target language '" + newlan.IsoName.ToUpper() + "' to compute " + op;
                                        ConsoleLog.WriteLog(errmessage);
                                    }
                                    else 
                                    {
                                        foreach ( object line in newres ) 
                                        {
                                            string[] somefeats;
                                            if ( Dictionary.ParseDELAF( ( string )line , out myentry2 , out mylemma2 , out mycat2 , out somefeats ) ) 
                                            {
                                                if ( LexInfoMatchOperator( mycat2 , somefeats , op3 ) ) 
                                                {
                                                    outputsOP.Add( myentry2 );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns the collected strings, which may be empty when nothing matched the operator.
            return outputsOP;  
        }


    }
}
