/*
 * Matches a compiled grammar against text from a start position by depth-first search over its
 * states. An explicit stack holds traces, and each trace carries a state number, a position, and
 * the inputs, variables and outputs collected so far. Positions are character offsets multiplied
 * by 100. Each routine reports its solutions through four parallel out lists (five for the debug
 * variants, which add graph nodes), indexed alike, and returns their count; the lists stay null
 * when nothing matched. SyntaxMatch also uses word-form tables and first sets to prune the search,
 * the failure variant keeps partial and pseudo matches, and alreadytheredebug filters duplicates
 * for it.
 */
using System;
using System.Collections;

namespace Allaria {

	public partial class Grammar {

		// Match a Allaria syntactic grammar (or graph) starting from any position "currentpos" in the input string "text"
		internal int SyntaxMatch( string text,                       // input text
			                       int currentpos,                      // start position
					       int tunb,                            // text unit id (for $_1 or $_S... variables)
					       Mft textmft,                         // text unit features (for $_1 or $_S... variables)
					       ArrayList annotations,                // XML annotations
					       Gram grm,                             // grammar to process
			                       bool isAnFst,                        // tells if this grammar was built as an FST
			                       out ArrayList sollengths, 
			                       out ArrayList solpositions, 
					       out ArrayList solvariables, 
			                       out ArrayList soloutputs,
			                       MatchType typeofmatch,
					       bool topcall,
					       bool xmltext,
					       ArrayList RecursiveCalls) {

			// SyntaxMatch explores every path through grm from currentpos and keeps each one that
			// reaches a terminal state. SetConstants is called whenever epsilon does not yet hold
			// "<E>", so the constants are set before any label is tested.
			if( epsilon != "<E>" ) SetConstants();
			// The out lists stay null until the first solution is found, so a return of 0 comes
			// with null lists.
			sollengths = solpositions = solvariables = soloutputs = null;
			// if the left part of this graph is <E>, then the empty sequence matches
			if( (bool)grm.IsTerminal[0] ) {
				sollengths = new ArrayList();
				solpositions = new ArrayList();
				solvariables = new ArrayList();
				soloutputs = new ArrayList();
				sollengths.Add(0); 
				ArrayList position = new ArrayList(); position.Add(currentpos); solpositions.Add(position);
				ArrayList newvar = new ArrayList(); newvar.Add(null); solvariables.Add(newvar);
				ArrayList newout = new ArrayList(); newout.Add(null); soloutputs.Add(newout);
			}
			// Each STrace is one partial path. A branch builds a new trace with copies of the
			// parent's entries, so one popped trace can be extended by several transitions
			// independently.
			Stack stack = new Stack();
			stack.Push( new STrace( currentpos ) );
			while( stack.Count > 0 ) {
				STrace trace = (STrace)stack.Pop();
				State st = (State)grm.States[trace.Statenb];
				int pos = trace.Pos;
				// A trace whose character offset lies past the end of the text is dropped. An
				// offset equal to text.Length is kept, so transitions that consume nothing can
				// still fire at the end.
				if( (pos/100) > text.Length ) continue;
				ArrayList inputs = trace.Inputs;
				ArrayList outputs = trace.Outputs;
				ArrayList variables = trace.Variables;
				// chpos is the character offset that SkipSpaces may move forward. pos keeps the
				// unskipped scaled value, and both are passed to the label matchers below.
				int chpos = pos/100;
                SkipSpaces( text, ref chpos, xmltext );
				if( chpos > text.Length ) continue;
				string s=null;
				// characters and strings that can be matched as word forms
				if( chpos<text.Length && Language.IsLetter(text[chpos]) ) {    
                                    if( ILan.AsianTokenizer )
                                        s = text.Substring(chpos,1); 
                                    else {
                                    // if this is the second character of the input word, do not test string as a word
				    if(chpos*100 < pos ) goto nextstep;
			            int i=0;
			            for(;chpos+i<text.Length && Language.IsLetter(text[chpos+i]); i++);
			            s = text.Substring(chpos,i);
                                    }
				}
				else if( chpos<text.Length ) {
				    // Any other character is a one-character token. At the end of the text s stays
				    // null, and the word-form and first-set tests are both skipped.
				    s = text.Substring(chpos,1);
				}

				// check using first (for faster parsing)
				if( s!=null && isAnFst ) {
					GrammarFirst first = (GrammarFirst)grm.GFirsts[trace.Statenb];
					if( first!=null && first.First != null && !first.Match(s,pos==0) ) continue;
				}
				// The state's word-form table maps a token directly to its destination state and
				// label index, replacing a walk over transitions.
				if( s!=null && (st.OnlyWordForms || (isAnFst && st.hWordForms.Count>0)) ) {
					profnbofstatesonlyforms++;
					if( st.hWordForms.Contains(s) ) {
						dstlbl pair = (dstlbl)st.hWordForms[s];
						int dst = pair.dst, lbl = pair.lbl;
						string wordoutput = (string)grm.VocabOut[lbl];
						// An output starting with "+ONCE" may occur only once per path. If this
						// path already produced it, the word-form step is abandoned and control
						// goes straight to the label transitions.
						if( wordoutput!=null && wordoutput.Length>=5 && wordoutput.Substring(0,5) == "+ONCE" ) {
							bool alreadythere=false;
							foreach( string o in outputs ) {
								if( o == wordoutput ) {
									alreadythere = true;
									break;
								}
							}
							if( alreadythere ) goto nextstep;
						}
						// The word-form step adds one entry to each list: its start offset, the
						// token followed by ",WF", and the label output, so the three lists stay
						// aligned.
						ArrayList newinputs = new ArrayList();
						newinputs.Add(chpos*100);
						ArrayList newvar = new ArrayList();
						newvar.Add( s + ",WF");
						ArrayList newoutput = new ArrayList(); 
						newoutput.Add(wordoutput);
				
						// Example: chpos 3 and s "cats" give newpos (3+4)*100 = 700.
						int newpos = (chpos+s.Length)*100;
						STrace ntrace = new STrace();
						ntrace.Statenb = dst; ntrace.Pos = newpos;
						// The new trace copies the parent's history and then appends this step, so
						// sibling paths never see each other's entries.
						ntrace.Inputs.AddRange(inputs); ntrace.Variables.AddRange(variables); ntrace.Outputs.AddRange(outputs);
						ntrace.Inputs.AddRange(newinputs); ntrace.Variables.AddRange(newvar); ntrace.Outputs.AddRange(newoutput);
						// Paths with 1000 or more recorded inputs are not extended, which bounds
						// the search. The terminal check below still runs for them.
						if( ntrace.Inputs==null || ntrace.Inputs.Count<1000 ) stack.Push(ntrace);
					
						// if state is a terminal state, check match length
						if( (bool)grm.IsTerminal[dst] ) {
							// matchlength is in the scaled units of positions. Starting at 300 and
							// ending at 700 gives 400, that is, four characters.
							int matchlength = newpos-currentpos;
							if( sollengths==null ) {
								sollengths = new ArrayList();
								solpositions = new ArrayList();
								solvariables = new ArrayList();
								soloutputs = new ArrayList();
                                				sollengths.Add(matchlength);  
								solpositions.Add(ntrace.Inputs);
								solvariables.Add(ntrace.Variables);
								soloutputs.Add(ntrace.Outputs);
							}
							else {
								// In SHORTEST mode at the top call, a strictly shorter match
								// replaces slot 0 and removes all the others. An equal-length
								// match is appended unless alreadythere reports a copy, and a
								// longer one is ignored.
								if( topcall && typeofmatch==MatchType.SHORTEST ) {
									if( matchlength < (int)sollengths[0] ) {
										sollengths[0] =	matchlength;
										solpositions[0] = ntrace.Inputs;
										solvariables[0] = ntrace.Variables;
										soloutputs[0] = ntrace.Outputs;
										int nbtodelete=sollengths.Count-1;
										if( nbtodelete>0 ) {
											sollengths.RemoveRange(1,nbtodelete);
											solpositions.RemoveRange(1,nbtodelete);
											solvariables.RemoveRange(1,nbtodelete);
											soloutputs.RemoveRange(1,nbtodelete);
										}
									}
									else if( matchlength==(int)sollengths[0] && !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
										sollengths.Add(matchlength);  
										solpositions.Add(ntrace.Inputs);
										solvariables.Add(ntrace.Variables);
										soloutputs.Add(ntrace.Outputs);
									}
								} else if( topcall && typeofmatch==MatchType.LONGEST ) {
									// LONGEST mirrors the SHORTEST handling with the comparison
									// reversed.
									if( matchlength > (int)sollengths[0] ) {
										sollengths[0] = matchlength;  
										solpositions[0] = ntrace.Inputs;
										solvariables[0] = ntrace.Variables;
										soloutputs[0] = ntrace.Outputs;
										int nbtodelete=sollengths.Count-1;
										if( nbtodelete>0 ) {
											sollengths.RemoveRange(1,nbtodelete);
											solpositions.RemoveRange(1,nbtodelete);
											solvariables.RemoveRange(1,nbtodelete);
											soloutputs.RemoveRange(1,nbtodelete);
										}
									}
									else if( matchlength==(int)sollengths[0] && !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
										sollengths.Add(matchlength);  
										solpositions.Add(ntrace.Inputs);
										solvariables.Add(ntrace.Variables);
										soloutputs.Add(ntrace.Outputs);
									}
								} else if( !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
									sollengths.Add(matchlength);  
									solpositions.Add(ntrace.Inputs);
									solvariables.Add(ntrace.Variables);
									soloutputs.Add(ntrace.Outputs);
								}
							}
						}
					}
				}
	
			// Label transitions are tried for every state that is not restricted to word forms. A
			// state flagged OnlyWordForms is handled by the table lookup alone.
			nextstep:
				if( !st.OnlyWordForms ) {
					// Dests and IdLabels are parallel: entry nl gives the destination state and
					// the label index into VocabIn and VocabOut.
					for( int nl=0; nl<st.Dests.Count; nl++ ) {
						int dst = (int)st.Dests[nl];
						int LblIdx = (int)st.IdLabels[nl];
						string labeloutput = (string)grm.VocabOut[LblIdx];
						if( labeloutput!=null && labeloutput.Length>=5 && labeloutput.Substring(0,5) == "+ONCE" ) {
							bool alreadythere=false;
							foreach( string o in outputs ) {
								if( o == labeloutput ) {
									alreadythere = true;
									break;
								}
							}
							// Here a repeated "+ONCE" output skips only this transition, not the
							// other transitions of the state.
							if( alreadythere ) continue;
						}
						string labelinput = (string)grm.VocabIn[LblIdx];
						string[] labels = { labelinput };
						bool thereisvar=false;
						// The engine may expand a label holding a variable into several labels,
						// using the text, the features, and this path's inputs and variables. If
						// the expansion yields null, the raw label is used and thereisvar stays
						// false.
						if(engine.ThereIsAVariableInLabel( labelinput )) {
						    string[] newlabels = engine.ProcessVariableInLabel( text, textmft, annotations, tunb, labelinput, inputs, pos, variables, pos, 0 );
						    if( newlabels!=null ) {
							labels = newlabels;
							thereisvar = true;
						    }
						    else {
							newlabels = new string[1]; newlabels[0] = labelinput;
							labels = newlabels;
						    } 
	                                        }
	                                        else {
						    string[] newlabels = new string[1]; newlabels[0] = labelinput;
						    labels = newlabels;
						} 
						if( labels!=null && labels.Length!=0 ) {
						    for(int lb0=0; lb0<labels.Length; lb0++) {
	  
						        // A label that does not parse into tokens and meta nodes is
						        // skipped.
						        string[] newtokens = ILan.ParseSequenceOfTokensAndMetaNodes( labels[lb0] ); // labelinput
	
						        if( newtokens!=null ) {
							    int nbofmatches;
							    ArrayList matchlengths, outInputs, outVariables, outOutputs;
							    // Without an expansion the label is matched as one unit against
							    // grm; an expanded label is matched as the sequence of its parsed
							    // tokens. Either way the result is parallel lists of lengths,
							    // inputs, variables and outputs, one entry per match.
							    if( newtokens==null || !thereisvar ) {
							        nbofmatches = this.SyntaxMatchLabel( labels[lb0], labeloutput, text, pos, chpos, tunb, 
									textmft, annotations, out matchlengths, out outInputs, out outVariables, out outOutputs, 
									xmltext, RecursiveCalls, grm );
							    }
							    else {
							        nbofmatches = this.SyntaxMatchSequenceOfLabels( labels[lb0], newtokens, labeloutput, text, pos, chpos, tunb, 
									textmft, annotations, out matchlengths, out outInputs, out outVariables, out outOutputs, 
									xmltext, RecursiveCalls );
							    }
								
							    for(int match=0; match<nbofmatches; match++) {
								    int newpos;
								    // With no length list the transition consumes nothing and the
								    // trace stays at pos; otherwise the length is added to pos in
								    // scaled units.
								    if( matchlengths==null ) newpos = pos;
								    else newpos = pos + (int)matchlengths[match];
								    STrace ntrace = new STrace();
								    ntrace.Statenb = dst; 
								    ntrace.Pos = newpos;
								    ntrace.Inputs.AddRange(inputs); ntrace.Variables.AddRange(variables); ntrace.Outputs.AddRange(outputs);
								    // A match with no recorded inputs leaves the new trace with
								    // only the parent's history.
								    if( outInputs!=null ) {
									    ntrace.Inputs.AddRange((ArrayList)outInputs[match]);
									    ntrace.Variables.AddRange((ArrayList)outVariables[match]);
									    ntrace.Outputs.AddRange((ArrayList)outOutputs[match]);
								    }
								    // The cap here is 10000 inputs, looser than the 1000 used for
								    // word forms.
								    if( ntrace.Inputs==null || ntrace.Inputs.Count<10000 ) stack.Push(ntrace);
								
								    // if state is a terminal state, check match length
								    if( (bool)grm.IsTerminal[dst] ) {
									    // Solutions reached through label transitions are filtered
									    // by the same length rules as those reached through word
									    // forms above.
									    int matchlength = newpos-currentpos;
									    if( sollengths==null ) {
										    sollengths = new ArrayList();  sollengths.Add(matchlength);  
										    solpositions = new ArrayList(); solpositions.Add(ntrace.Inputs);
										    solvariables = new ArrayList(); solvariables.Add(ntrace.Variables);
										    soloutputs = new ArrayList(); soloutputs.Add(ntrace.Outputs);
									    }
									    else {
										    if( topcall && typeofmatch==MatchType.SHORTEST ) {
											    if( matchlength < (int)sollengths[0] ) {
												    sollengths[0] = matchlength;  
												    solpositions[0] = ntrace.Inputs;
												    solvariables[0] = ntrace.Variables;
												    soloutputs[0] = ntrace.Outputs;
												    int nbtodelete=sollengths.Count-1;
												    if( nbtodelete>0 ) {
													    sollengths.RemoveRange(1,nbtodelete);
													    solpositions.RemoveRange(1,nbtodelete);
													    solvariables.RemoveRange(1,nbtodelete);
													    soloutputs.RemoveRange(1,nbtodelete);
												    }
											    }
											    else if( matchlength==(int)sollengths[0] && !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
												    sollengths.Add(matchlength);  
												    solpositions.Add(ntrace.Inputs);
												    solvariables.Add(ntrace.Variables);
												    soloutputs.Add(ntrace.Outputs);
											    }
										    } else if( topcall && typeofmatch==MatchType.LONGEST ) {
											    if( matchlength > (int)sollengths[0] ) {
												    sollengths[0] = matchlength;  
												    solpositions[0] = ntrace.Inputs;
												    solvariables[0] = ntrace.Variables;
												    soloutputs[0] = ntrace.Outputs;
												    int nbtodelete=sollengths.Count-1;
												    if( nbtodelete>0 ) {
													    sollengths.RemoveRange(1,nbtodelete);
													    solpositions.RemoveRange(1,nbtodelete);
													    solvariables.RemoveRange(1,nbtodelete);
													    soloutputs.RemoveRange(1,nbtodelete);
												    }
											    }
											    else if( matchlength==(int)sollengths[0] && !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
												    sollengths.Add(matchlength);  
												    solpositions.Add(ntrace.Inputs);
												    solvariables.Add(ntrace.Variables);
												    soloutputs.Add(ntrace.Outputs);
											    }
										    } else if( !this.alreadythere(sollengths, matchlength, solpositions, ntrace.Inputs, solvariables, ntrace.Variables, soloutputs, ntrace.Outputs) ) {
											    sollengths.Add(matchlength);  
											    solpositions.Add(ntrace.Inputs);
											    solvariables.Add(ntrace.Variables);
											    soloutputs.Add(ntrace.Outputs);
										    }
									    }
								    } // if( (bool)grm.IsTerminal[dst] )
							    } // for(int match=0; match<nbofmatches; match++) {
						        } // if( newtokens!=null )
						    } // for loop on newly built labels
						} // if( labels!=null )
					} // for loop on dests
				} // if( !st.OnlyWordForms )
			} // while( stack.Count > 0 )
			// Returns the number of solutions left after filtering.
			if( sollengths==null ) return 0;
			return sollengths.Count;
		}

		/// <summary>
		/// Runs the same depth-first search as SyntaxMatch and also keeps, in a fifth parallel
		/// list, the graph nodes each path passes through, starting from a trace tagged with
		/// graphname. It uses no word-form tables or first sets and does not expand variables in
		/// labels.
		/// </summary>
		internal int DebugSyntaxMatch( string graphname, int graphnode, string text, 
					       int currentpos,           // start position
						   int tunb,             // text unit id (for $_1 or $_S... variables)
						   Mft textmft,          // text unit features (for $_1 or $_S... variables)
						   ArrayList annotations,    // XML annotations
						   Gram grm,             // grammar to process
						   out ArrayList sollengths, 
						   out ArrayList solpositions, 
						   out ArrayList solvariables, 
						   out ArrayList soloutputs,
						   out ArrayList solnodes,
						   MatchType typeofmatch,
						   bool topcall,
						   bool xmltext,
						   ArrayList RecursiveCalls ) {

			if( epsilon != "<E>" ) SetConstants();
			sollengths = solpositions = solvariables = soloutputs = null; solnodes = null;
			Stack stack = new Stack();
			stack.Push( new STrace( currentpos, graphname ) );
			while( stack.Count > 0 ) {
				STrace trace = (STrace)stack.Pop();
				State st = (State)grm.States[trace.Statenb];
				int pos = trace.Pos;
				if( (pos/100) > text.Length ) continue;
				ArrayList inputs = trace.Inputs;
				ArrayList outputs = trace.Outputs;
				ArrayList nodes = trace.Nodes;
				ArrayList variables = trace.Variables;
				int chpos = pos/100;
                // Unlike in SyntaxMatch, new positions below are built from chpos, so skipped
                // spaces count toward the match length.
                SkipSpaces( text, ref chpos, xmltext );

				for( int nl=0; nl<st.Dests.Count; nl++ ) {
					int dst = (int)st.Dests[nl];
					int LblIdx = (int)st.IdLabels[nl];
					string labeloutput = (string)grm.VocabOut[LblIdx];
					if( labeloutput!=null && labeloutput.Length>=5 && labeloutput.Substring(0,5) == "+ONCE" ) {
						bool alreadythere=false;
						foreach( string o in outputs ) {
							if( o == labeloutput ) {
								alreadythere = true;
								break;
							}
						}
						if( alreadythere ) continue;
					}
					string labelinput = (string)grm.VocabIn[LblIdx];
					bool thereisvar=false;
					string[] labels = { labelinput };
					if( labels!=null ) {
						for(int lb=0; lb<labels.Length; lb++) {
							string[] newtokens = ILan.ParseSequenceOfTokensAndMetaNodes( labels[lb] );
							if( newtokens!=null ) {
								int nbofmatches;
								ArrayList matchlengths, outInputs, outVariables, outOutputs, outnodes;
								if( newtokens==null || !thereisvar ) {
									// The state's graph node number is passed so the label matcher
									// can report which nodes each match passes.
									nbofmatches = this.DebugSyntaxMatchLabel( st.GraphNodeNumber, 
										labels[lb], labeloutput, text, pos, chpos, tunb, textmft, annotations, 
										out matchlengths, out outInputs, out outVariables, out outOutputs, out outnodes, 
										xmltext, RecursiveCalls, grm );
  								} 
								else  {
								       nbofmatches = this.DebugSyntaxMatchSequenceOfLabels( st.GraphNodeNumber, 
								       	labels[lb], newtokens, labeloutput, text, pos, chpos, tunb, textmft, annotations, 
									out matchlengths, out outInputs, out outVariables, out outOutputs, out outnodes, 
									xmltext, RecursiveCalls );
								}
								for(int match=0; match<nbofmatches; match++) {
									// Example: chpos 5 and a match length of 300 give newpos 800.
									int newpos = chpos*100;
									if( matchlengths!=null ) newpos += (int)matchlengths[match];
									STrace ntrace = new STrace();
									ntrace.Statenb = dst; 
									ntrace.Pos = newpos;
									ntrace.Inputs.AddRange(inputs); ntrace.Variables.AddRange(variables); ntrace.Outputs.AddRange(outputs); ntrace.Nodes.AddRange(nodes);
									if( outInputs!=null ) {
										ntrace.Inputs.AddRange((ArrayList)outInputs[match]);
										ntrace.Variables.AddRange((ArrayList)outVariables[match]);
										ntrace.Outputs.AddRange((ArrayList)outOutputs[match]);
										ntrace.Nodes.AddRange((ArrayList)outnodes[match]);
									}
									if( ntrace.Inputs==null || ntrace.Inputs.Count<10000 ) stack.Push(ntrace);
								
									// if state is a terminal state, check match length
									if( dst == 1 ) {
										// State 1 is taken as the final state instead of
										// consulting IsTerminal. Reaching it appends a closing
										// entry (input 0.0, null variable, null output, node 1) to
										// the lists of the trace that was just pushed.
										int matchlength = newpos-currentpos;
										ntrace.Inputs.Add(0.0); ntrace.Variables.Add(null); ntrace.Outputs.Add(null); ntrace.Nodes.Add(1);
										if( sollengths==null ) {
											sollengths = new ArrayList();  sollengths.Add(matchlength);  
											solpositions = new ArrayList(); solpositions.Add(ntrace.Inputs);
											solvariables = new ArrayList(); solvariables.Add(ntrace.Variables);
											soloutputs = new ArrayList(); soloutputs.Add(ntrace.Outputs);
											solnodes = new ArrayList(); solnodes.Add(ntrace.Nodes);
										}
										else {
											// Only LONGEST at the top call filters, and there
											// equal-length matches are appended without a
											// duplicate check. Every other mode keeps each
											// solution.
											if( topcall && typeofmatch==MatchType.LONGEST ) {
												if( matchlength > (int)sollengths[0] ) {
													sollengths[0] = matchlength;	 
													solpositions[0] = ntrace.Inputs;
													solvariables[0] = ntrace.Variables;
													soloutputs[0] = ntrace.Outputs;
													solnodes[0] = ntrace.Nodes;
													int nbtodelete=sollengths.Count-1;
													if( nbtodelete>0 ) {
														sollengths.RemoveRange(1,nbtodelete);
														solpositions.RemoveRange(1,nbtodelete);
														solvariables.RemoveRange(1,nbtodelete);
														soloutputs.RemoveRange(1,nbtodelete);
														solnodes.RemoveRange(1,nbtodelete);
													}
												}
												else if( matchlength==(int)sollengths[0] ) {
													sollengths.Add(matchlength);  
													solpositions.Add(ntrace.Inputs);
													solvariables.Add(ntrace.Variables);
													soloutputs.Add(ntrace.Outputs);
													solnodes.Add(ntrace.Nodes);
												}
											} else {
												sollengths.Add(matchlength); 
												solpositions.Add(ntrace.Inputs);
												solvariables.Add(ntrace.Variables);
												soloutputs.Add(ntrace.Outputs);
												solnodes.Add(ntrace.Nodes);
											}
										}
									} // if final state
								} // for(int match=0; match<nbofmatches; match++) 
							} // if( newtokens!=null )
						} // for each label
					} // if( labels!=null ) {
				} // for loop on dests
			} // while( stack.Count > 0 )
			
			// Returns the number of kept solutions.
			if( sollengths==null ) return 0;
			return sollengths.Count;

		}

		// Used when the program is debugging
		internal int FailureDebugSyntaxMatch( string graphname, int graphnode, string text, 
					       int currentpos,           // start position
						   int tunb,             // text unit id (for $_1 or $_S... variables)
						   Mft textmft,          // text unit features (for $_1 or $_S... variables)
						   ArrayList annotations,    // XML annotations
						   Gram grm,             // grammar to process
						   out ArrayList sollengths,
						   out ArrayList solpositions,
						   out ArrayList solvariables,
						   out ArrayList soloutputs,
						   out ArrayList solnodes,
						   MatchType typeofmatch,
						   bool topcall,
						   bool xmltext,
						   ArrayList RecursiveCalls ) {

			// FailureDebugSyntaxMatch walks the grammar like DebugSyntaxMatch but records every
			// trace it builds as a solution, whether or not that trace reached a final state, so
			// partial progress is reported together with graph nodes.
			if( epsilon != "<E>" ) SetConstants();
			sollengths = solpositions = solvariables = soloutputs = null; solnodes = null;
			Stack stack = new Stack();
			stack.Push( new STrace( currentpos, graphname ) );
			while( stack.Count > 0 ) {
				STrace trace = (STrace)stack.Pop();
				State st = (State)grm.States[trace.Statenb];
				int pos = trace.Pos;
				ArrayList inputs = trace.Inputs;
				ArrayList outputs = trace.Outputs;
				ArrayList nodes = trace.Nodes;
				ArrayList variables = trace.Variables;
				int chpos = pos/100;
                SkipSpaces(text, ref chpos, xmltext);
				for( int nl=0; nl<st.Dests.Count; nl++ ) {
					int dst = (int)st.Dests[nl];
					int LblIdx = (int)st.IdLabels[nl];
					string labeloutput = (string)grm.VocabOut[LblIdx];
					if( labeloutput!=null && labeloutput.Length>=5 && labeloutput.Substring(0,5) == "+ONCE" ) {
						bool alreadythere=false;
						foreach( string o in outputs ) {
							if( o == labeloutput ) {
								alreadythere = true;
								break;
							}
						}
						if( alreadythere ) continue;
					}
					string labelinput = (string)grm.VocabIn[LblIdx];
					bool thereisvar=false;
					string[] labels = { labelinput };
					if( labels!=null ) {
						for(int lb=0; lb<labels.Length; lb++) {
							string[] newtokens = ILan.ParseSequenceOfTokensAndMetaNodes( labels[lb] );
							if( newtokens!=null ) {
								int nbofmatches;
								ArrayList matchlengths, outInputs, outVariables, outOutputs, outnodes;
								if( newtokens==null || !thereisvar ) {
									nbofmatches = this.DebugSyntaxFailureMatchLabel( st.GraphNodeNumber, 
										labels[lb], labeloutput, text, pos, chpos, tunb, textmft, annotations, 
										out matchlengths, out outInputs, out outVariables, out outOutputs, out outnodes, 
										xmltext, RecursiveCalls, grm );
  								} else  {
								       nbofmatches = this.DebugSyntaxFailureMatchSequenceOfLabels( st.GraphNodeNumber, 
								       	labels[lb], newtokens, labeloutput, text, pos, chpos, tunb, textmft, annotations, 
									out matchlengths, out outInputs, out outVariables, out outOutputs, out outnodes, 
									xmltext, RecursiveCalls );
								}

								// in failure mode: if no match: create null pseudo match
								for(int match=0; match<Math.Abs(nbofmatches); match++) {
									// A negative count from the failure matchers means that many
									// pseudo matches. They are looped over with Math.Abs and
									// recorded below, but never pushed, so the search stops there.
									int newpos = chpos*100;
									// With no lengths a pseudo match sits at chpos*100; chpos 4
									// reached from currentpos 300 records a length of 100.
									if( matchlengths!=null ) newpos += (int)matchlengths[match];
									STrace ntrace = new STrace();
									ntrace.Statenb = dst; 
									ntrace.Pos = newpos;
									ntrace.Inputs.AddRange(inputs); ntrace.Variables.AddRange(variables); ntrace.Outputs.AddRange(outputs); ntrace.Nodes.AddRange(nodes);
									if( outInputs!=null ) {
										ntrace.Inputs.AddRange((ArrayList)outInputs[match]);
										ntrace.Variables.AddRange((ArrayList)outVariables[match]);
										ntrace.Outputs.AddRange((ArrayList)outOutputs[match]);
										ntrace.Nodes.AddRange((ArrayList)outnodes[match]);
									}

									// Only a real match into state 1 gets the closing entry, and
									// here it holds pos as an int, which alreadytheredebug can
									// cast.
									if( dst == 1 && nbofmatches >0 ) {
										ntrace.Inputs.Add(pos); ntrace.Variables.Add(null); ntrace.Outputs.Add(null); ntrace.Nodes.Add(1);
									}
	
								    	if( nbofmatches>0 ) if( ntrace.Inputs==null || ntrace.Inputs.Count<10000 ) stack.Push(ntrace);
								
									// The candidate is recorded whatever its destination state.
									int matchlength = newpos-currentpos;
									if( sollengths==null ) {
										sollengths = new ArrayList();  sollengths.Add(matchlength);  
										solpositions = new ArrayList(); solpositions.Add(ntrace.Inputs); 
										solvariables = new ArrayList(); solvariables.Add(ntrace.Variables);
										soloutputs = new ArrayList(); soloutputs.Add(ntrace.Outputs);
										solnodes = new ArrayList(); solnodes.Add(ntrace.Nodes);
									}
									else {
										// In LONGEST mode, even outside the top call, a candidate
										// replaces all kept ones if it is longer or has passed
										// more graph nodes than the first kept solution. An
										// equal-length candidate with no identical kept entry,
										// nodes included, is appended.
										if( typeofmatch==MatchType.LONGEST ) {
										      if( matchlength > (int)sollengths[0]  ||
										      	  ntrace.Nodes.Count>((ArrayList)solnodes[0]).Count ) {
											    sollengths[0] = matchlength;  
											    solpositions[0] = ntrace.Inputs;
											    solvariables[0] = ntrace.Variables;
											    soloutputs[0] = ntrace.Outputs;
											    solnodes[0] = ntrace.Nodes;
											    int nbtodelete=sollengths.Count-1;
											    if( nbtodelete>0 ) {
												sollengths.RemoveRange(1,nbtodelete);
												solpositions.RemoveRange(1,nbtodelete);
												solvariables.RemoveRange(1,nbtodelete);
												soloutputs.RemoveRange(1,nbtodelete);
												solnodes.RemoveRange(1,nbtodelete);
											    }
										      }
										      else if( matchlength==(int)sollengths[0] && 
													!this.alreadytheredebug(sollengths, matchlength, solpositions, 
													ntrace.Inputs, solvariables, ntrace.Variables, soloutputs,
													ntrace.Outputs, solnodes, ntrace.Nodes) ) {
											    sollengths.Add(matchlength);  
											    solpositions.Add(ntrace.Inputs);
											    solvariables.Add(ntrace.Variables);
											    soloutputs.Add(ntrace.Outputs);
											    solnodes.Add(ntrace.Nodes);
										      }
										} else if( !this.alreadythere(sollengths, matchlength, solpositions, 
												   ntrace.Inputs, solvariables, ntrace.Variables, soloutputs,
												   ntrace.Outputs) ) {
											    // Other modes append any candidate that alreadythere
											    // does not report, a check that ignores the node
											    // lists.
											    sollengths.Add(matchlength);  
											    solpositions.Add(ntrace.Inputs);
											    solvariables.Add(ntrace.Variables);
											    soloutputs.Add(ntrace.Outputs);
											    solnodes.Add(ntrace.Nodes);
										}
									}
								} // for(int match=0; match<nbofmatches; match++) 
							} // if( newtokens!=null )
						} // for each label
					} // if( labels!=null ) {
				} // for loop on dests
			} // while( stack.Count > 0 )

			// Returns the number of recorded solutions, pseudo matches included.
			if( sollengths==null ) return 0;
			return sollengths.Count;

		}



		/// <summary>
		/// Reports whether a kept solution equals the candidate: same length, and
		/// element-by-element equal positions, variables, outputs and nodes. A null list equals
		/// only a null list, and lists of different counts differ.
		/// </summary>
		private bool alreadytheredebug(ArrayList lengths, int length, 
						  ArrayList positions, ArrayList position, 
						  ArrayList variables, ArrayList variable, 
						  ArrayList outputs, ArrayList output,
						  ArrayList nodes, ArrayList node) {
			// With no kept solutions there can be no duplicate.
			if( lengths == null || lengths.Count==0 ) return false;
			for( int i=0; i<lengths.Count; i++ ) {
				int len = (int)lengths[i];
				if( length==len ) {
					ArrayList pos = (ArrayList)positions[i];
					ArrayList var = (ArrayList)variables[i];
					ArrayList outs = (ArrayList)outputs[i];
					ArrayList nds = (ArrayList)nodes[i];
					// Position entries are cast to int before comparison.
					if( pos==null && position!=null ) continue;
					if( pos!=null && position==null ) continue;
					if( position!=null ) {
						if( position.Count!=pos.Count ) continue;
						bool isok=true;
						for( int j=0; j<position.Count; j++ ) {
							int x = (int)pos[j];
							if( (int)position[j] != x ) {
								isok = false;
								break;
							}
						}
						if( !isok ) continue;
					}
					if( var==null && variable!=null ) continue;
					if( var!=null && variable==null ) continue;
					if( variable!=null ) {
						if( variable.Count!=var.Count ) continue;
						bool isok=true;
						for( int j=0; j<variable.Count; j++ ) {
							string s = (string)var[j];
							// Both sides are typed as string here, so != compares their text
							// rather than their references.
							if( (string)variable[j] != s ) {
								isok = false;
								break;
							}
						}
						if( !isok ) continue;
					}	
					if( outs==null && output!=null ) continue;
					if( outs!=null && output==null ) continue;
					if( output!=null ) {
						if( output.Count!=outs.Count ) continue;
						bool isok=true;
						for( int j=0; j<output.Count; j++ ) {
							string s = (string)outs[j];
							if( (string)output[j] != s ) {
								isok = false;
								break;
							}
						}
						if( !isok ) continue;
					}	
					if( nds==null && node!=null ) continue;
					if( nds!=null && node==null ) continue;
					if( node!=null ) {
						if( node.Count!=nds.Count ) continue;
						bool isok=true;
						for( int j=0; j<node.Count; j++ ) {
							int xx;
							// When the kept node entry is an int, the candidate entry is cast to
							// int and compared. When the kept entry is a string, a candidate int
							// means no match; otherwise the texts are compared.
							if( nds[j].GetType().ToString()=="System.Int32" ) {
								xx = (int)nds[j];
								if( (int)node[j] != xx ) {
									isok = false;
									break;
								}
							}
							else {
								string st = (string)nds[j];
								if( node[j].GetType().ToString()=="System.Int32" ) {
									isok = false; break;
								}
								if( (string)node[j]!=st ) {
									isok = false;
									break;
								}
							}
						}
						if( !isok ) continue;
					}	
					// found it
					return true;
				}
			} //  for( int i=0; i<lengths.Count; i++ ) {
			// Reached when no kept solution of the same length matched on every list.
			return false;
		}//  alreadytheredebug
	
    }
}
