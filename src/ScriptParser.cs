public sealed partial class ScriptParser
{
		/// <summary>
		/// Set from an error line by ParseLine, or when RunProcess cannot find the tool executable.
		/// </summary>
		public string ErrorMessage;

		public string Title;

		public string Summary;

		public string Version;

		public string Footer;

		public string ReferenceName;

		public string ReferencePath;

		public string ImportName;

		public string ImportPath;

		public string Target;

		public string Note;

		public string Comment;

		public string Flag;

		public string Option;

		/// <summary>
		/// Grows by one element per section line; null until the first one is parsed.
		/// </summary>
		public ScriptParser.ScriptSection[] Sections;

		/// <summary>
		/// Kept as raw text and converted with Convert.ToInt32 in AppendSectionTree, where it
		/// bounds the loop over Parameters and must not exceed their number.
		/// </summary>
		public string ParameterCount;

		public string Flags;

		public ScriptParser.ScriptParameter[] Parameters;

		public string Header;

		/// <summary>
		/// Accumulated by AppendSectionTree and never cleared here, so repeated calls append.
		/// </summary>
		public string Output = string.Empty;

		public ScriptParser()
		{
		}

		/// <summary>
		/// Appends a fixed suffix to prefix and compares lower-cased copies, so matching ignores
		/// case; value is replaced only on a match and keeps its old content otherwise.
		/// </summary>
		public bool TryStripPrefix(string line, string prefix, ref string value)
		{
			prefix += StringTable.Get(1795908679);
			bool result;
			if (line.ToLower().StartsWith(prefix.ToLower()))
			{
				// The cut uses the prefix length, so the returned text keeps its original case.
				value = line.Substring(prefix.Length);
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Writes fixed opening text, the body, and the Value of every parameter among the first
		/// ParameterCount whose Key equals sectionName. It then recurses into each section whose
		/// ParentName equals sectionName before the closing text, so children appear nested inside
		/// their parent in Sections order. depth is only incremented and passed on. Parent links
		/// must not form a cycle, or the recursion does not end.
		/// </summary>
		public void AppendSectionTree(ref ScriptParser parser, string body, string sectionName, int depth)
		{
			// Its result is discarded, so this lookup has no effect on Output.
			this.FindSection(sectionName);
			this.Output += StringTable.Get(1795929999);
			this.Output += StringTable.Get(1795930001);
			this.Output += body;
			this.Output += StringTable.Get(1795930088);
			this.Output += StringTable.Get(1795930105);
			// A null ParameterCount converts to 0 and skips the loop; non-numeric text throws.
			for (int index = 0; index < System.Convert.ToInt32(parser.ParameterCount); index++)
			{
				ScriptParser.ScriptParameter parameter = parser.Parameters[index];
				if (!(parameter.Key != sectionName))
				{
					this.Output += StringTable.Get(1795929663);
					this.Output += StringTable.Get(1795929613);
					this.Output += parameter.Value;
					this.Output += StringTable.Get(1795929703);
					this.Output += StringTable.Get(1795929714);
				}
			}
			if (parser.Sections != null)
			{
				for (int sectionIndex = 0; sectionIndex < parser.Sections.Length; sectionIndex++)
				{
					if (parser.Sections[sectionIndex].ParentName == sectionName)
					{
						string childBody = parser.Sections[sectionIndex].Body;
						this.AppendSectionTree(ref parser, childBody, parser.Sections[sectionIndex].Name, depth + 1);
					}
				}
			}
			this.Output += StringTable.Get(1795929665);
			this.Output += StringTable.Get(1795929691);
			this.Output += StringTable.Get(1795929768);
		}

		/// <summary>
		/// Splits at the first occurrence of separator and skips exactly one character after it, so
		/// a one-character separator is assumed. For example, "a:b:c" with ":" gives "a" and "b:c",
		/// and text without the separator gives all of text and an empty right.
		/// </summary>
		public void SplitOnce(string text, string separator, ref string left, ref string right)
		{
			int position = text.IndexOf(separator);
			if (position == -1)
			{
				left = text;
				right = string.Empty;
			}
			else
			{
				left = text.Substring(0, position);
				right = text.Substring(position + 1);
			}
		}

		/// <summary>
		/// Copies text character by character, but a marker character followed by two hex digits
		/// becomes the character with that code, e.g. the marker then "41" yields "A". A marker
		/// with fewer than two characters after it, or with non-hex digits, throws. text itself is
		/// not modified.
		/// </summary>
		public string DecodeEscapes(ref string text)
		{
			string decoded = string.Empty;
			for (int index = 0; index < text.Length; index++)
			{
				if (text.Substring(index, 1) == StringTable.Get(1795887905))
				{
					decoded += ((char)System.Convert.ToInt16(text.Substring(index + 1, 2), 16)).ToString();
					// Skips the two hex digits; the loop adds one more for the marker.
					index += 2;
				}
				else
				{
					decoded += text.Substring(index, 1);
				}
			}
			return decoded;
		}

		/// <summary>
		/// Classifies one output line by testing prefixes in a fixed order, and the first match
		/// wins. Returns -1 for an error line (text in ErrorMessage), 0 for any recognized line and
		/// 1 for an unknown one. Scalar fields are overwritten by repeats, while section and
		/// parameter lines are appended.
		/// </summary>
		public int ParseLine(string line)
		{
			int lineEnd = line.IndexOf(StringTable.Get(1795909419));
			// A line-end marker at position 0 is not cut, only later ones, so anything after the
			// first line of a multi-line input is dropped.
			if (lineEnd > 0)
			{
				line = line.Substring(0, lineEnd);
			}
			string value = string.Empty;
			// An empty char array makes TrimEnd remove trailing white space.
			line = line.TrimEnd(new char[0]);
			int result;
			if (this.TryStripPrefix(line, StringTable.Get(1795929787), ref value))
			{
				this.ErrorMessage = value;
				result = -1;
			}
			else
			{
				if (this.TryStripPrefix(line, StringTable.Get(1795929740), ref value))
				{
					this.Title = this.DecodeEscapes(ref value);
					result = 0;
				}
				else
				{
					if (this.TryStripPrefix(line, StringTable.Get(1795929744), ref value))
					{
						this.Summary = this.DecodeEscapes(ref value);
						result = 0;
					}
					else
					{
						if (this.TryStripPrefix(line, StringTable.Get(1795929824), ref value))
						{
							this.Version = this.DecodeEscapes(ref value);
							result = 0;
						}
						else
						{
							// Header, Footer, Flag, Option, ParameterCount and Flags are stored
							// directly through ref without escape decoding, unlike most other text
							// fields.
							if (this.TryStripPrefix(line, StringTable.Get(1795929843), ref this.Header))
							{
								result = 0;
							}
							else
							{
								if (this.TryStripPrefix(line, StringTable.Get(1795929799), ref this.Footer))
								{
									result = 0;
								}
								else
								{
									if (this.TryStripPrefix(line, StringTable.Get(1795929813), ref value))
									{
										this.SplitOnce(value, StringTable.Get(1795908007), ref this.ReferenceName, ref this.ReferencePath);
										// Only the path part is unescaped; the name keeps its raw
										// text.
										this.ReferencePath = this.DecodeEscapes(ref this.ReferencePath);
										result = 0;
									}
									else
									{
										if (this.TryStripPrefix(line, StringTable.Get(1795930403), ref value))
										{
											this.SplitOnce(value, StringTable.Get(1795908007), ref this.ImportName, ref this.ImportPath);
											this.ImportPath = this.DecodeEscapes(ref this.ImportPath);
											result = 0;
										}
										else
										{
											if (this.TryStripPrefix(line, StringTable.Get(1795930430), ref value))
											{
												// Target is stored raw, without escape decoding.
												this.Target = value;
												result = 0;
											}
											else
											{
												if (this.TryStripPrefix(line, StringTable.Get(1795930368), ref value))
												{
													this.Note = this.DecodeEscapes(ref value);
													result = 0;
												}
												else
												{
													if (this.TryStripPrefix(line, StringTable.Get(1795930384), ref value))
													{
														this.Comment = this.DecodeEscapes(ref value);
														result = 0;
													}
													else
													{
														if (this.TryStripPrefix(line, StringTable.Get(1795930467), ref this.Flag))
														{
															result = 0;
														}
														else
														{
															if (this.TryStripPrefix(line, StringTable.Get(1795930495), ref this.Option))
															{
																result = 0;
															}
															else
															{
																if (this.TryStripPrefix(line, StringTable.Get(1795930440), ref value))
																{
																	ScriptParser.ScriptSection[] sections;
																	ScriptParser.ScriptSection section = new ScriptParser.ScriptSection();
																	// The section fills itself from the rest of the line
																	// before it is appended.
																	section.Parse(value);
																	if (this.Sections != null)
																	{
																		// Appending allocates a new array one larger and
																		// copies into it, so n section lines copy O(n²)
																		// elements in total; existing order is kept.
																		sections = new ScriptParser.ScriptSection[this.Sections.Length + 1];
																		this.Sections.CopyTo(sections, 0);
																	}
																	else
																	{
																		sections = new ScriptParser.ScriptSection[1];
																	}
																	// GetUpperBound(0) is the last index, where the new
																	// element goes.
																	sections[sections.GetUpperBound(0)] = section;
																	this.Sections = new ScriptParser.ScriptSection[sections.Length];
																	sections.CopyTo(this.Sections, 0);
																	result = 0;
																}
																else
																{
																	if (this.TryStripPrefix(line, StringTable.Get(1795930459), ref this.ParameterCount))
																	{
																		result = 0;
																	}
																	else
																	{
																		if (this.TryStripPrefix(line, StringTable.Get(1795930550), ref this.Flags))
																		{
																			result = 0;
																		}
																		else
																		{
																			if (this.TryStripPrefix(line, StringTable.Get(1795930498), ref value))
																			{
																				ScriptParser.ScriptParameter parameter = new ScriptParser.ScriptParameter();
																				parameter.Parse(value);
																				ScriptParser.ScriptParameter[] parameters;
																				if (this.Parameters != null)
																				{
																					parameters = new ScriptParser.ScriptParameter[this.Parameters.Length + 1];
																					this.Parameters.CopyTo(parameters, 0);
																				}
																				else
																				{
																					parameters = new ScriptParser.ScriptParameter[1];
																				}
																				parameters[parameters.GetUpperBound(0)] = parameter;
																				this.Parameters = new ScriptParser.ScriptParameter[parameters.Length];
																				parameters.CopyTo(this.Parameters, 0);
																				result = 0;
																			}
																			else
																			{
																				// Unknown lines are reported but change no state.
																				result = 1;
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
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Linear search for the first section whose Name equals name exactly, case-sensitive; null
		/// when none matches or Sections is null.
		/// </summary>
		public ScriptParser.ScriptSection FindSection(string name)
		{
			ScriptParser.ScriptSection result;
			if (this.Sections == null)
			{
				result = null;
			}
			else
			{
				for (int index = 0; index < this.Sections.Length; index++)
				{
					if (this.Sections[index].Name == name)
					{
						result = this.Sections[index];
						return result;
					}
				}
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Starts with the indexed section's Body and prepends each ancestor's Body with a
		/// separator, following ParentName until no section of that name exists. For example,
		/// section B under A gives A's Body, separator, B's Body. A cycle in parent names makes
		/// this loop forever.
		/// </summary>
		public string BuildSectionPath(int index)
		{
			ScriptParser.ScriptSection section = this.Sections[index];
			string path = section.Body;
			do
			{
				section = this.FindSection(section.ParentName);
				if (section == null)
				{
					break;
				}
				path = section.Body + StringTable.Get(1795912110) + path;
			}
			while (section != null);
			return path;
		}

		/// <summary>
		/// Runs the platform's tool from toolDirectory with command and target, plus firstArgument
		/// and then secondArgument, and feeds its standard output through ParseLine. Returns -1 if
		/// the tool file is missing, otherwise the first negative ParseLine result, or 0; lines
		/// answered with 1 are ignored.
		/// </summary>
		public int RunProcess(string target, string firstArgument, string command, string secondArgument, string toolDirectory)
		{
			string arguments = StringTable.Get(1795930516) + command + StringTable.Get(1795930525) + target;
			// secondArgument is added only when firstArgument is non-empty, so it cannot be passed
			// alone.
			if (firstArgument != string.Empty)
			{
				arguments = arguments + StringTable.Get(1795912878) + firstArgument;
				if (secondArgument != string.Empty)
				{
					arguments = arguments + StringTable.Get(1795912878) + secondArgument;
				}
			}
			System.Diagnostics.Process process = new System.Diagnostics.Process();
			// Unix selects one executable name, and every other platform selects the other.
			if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
			{
				process.StartInfo.FileName = System.IO.Path.Combine(toolDirectory, StringTable.Get(1795930595));
			}
			else
			{
				process.StartInfo.FileName = System.IO.Path.Combine(toolDirectory, StringTable.Get(1795930621));
			}
			// Shell execution must be off for standard output to be redirected.
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.Arguments = arguments;
			int result;
			if (!System.IO.File.Exists(process.StartInfo.FileName))
			{
				this.ErrorMessage = StringTable.Get(1795930579);
				result = -1;
			}
			else
			{
				process.Start();
				System.IO.StreamReader standardOutput = process.StandardOutput;
				// ReadToEnd returns only once the process closes its output; the loop below then
				// waits for the exit itself.
				string remaining = standardOutput.ReadToEnd();
				while (!process.HasExited)
				{
					System.Threading.Thread.Sleep(10);
				}
				standardOutput.Close();
				int lineResult = 0;
				// Each pass parses the text from the current position, where ParseLine keeps only
				// up to the first line end, then drops that line. It stops when two or fewer
				// characters remain or no line end is left, so a last line without one is still
				// parsed once.
				while (remaining.Length > 2)
				{
					lineResult = this.ParseLine(remaining);
					if (lineResult < 0)
					{
						result = lineResult;
						process.Dispose();
						return result;
					}
					int lineEnd = remaining.IndexOf(StringTable.Get(1795909419));
					if (lineEnd >= 0)
					{
						// Skips one character past the marker, so a single-character line end is
						// assumed.
						remaining = remaining.Substring(lineEnd + 1);
					}
					else
					{
						break;
					}
				}
				result = 0;
			}
			process.Dispose();
			return result;
		}


		public sealed partial class ScriptSection
		{
				/// <summary>
				/// Name and ParentName link sections into the tree walked by AppendSectionTree and
				/// BuildSectionPath, and Body is the text they output; all start as empty strings.
				/// </summary>
				public string Name = string.Empty;

				public string ParentName = string.Empty;

				public string Kind = string.Empty;

				public string Body = string.Empty;

				public string Suffix = string.Empty;

				public ScriptSection()
				{
				}
		}

		public sealed partial class ScriptParameter
		{
				public string Tag;

				public string Type;

				public string Scope;

				/// <summary>
				/// Compared with a section name in AppendSectionTree to decide which Value is
				/// written under that section.
				/// </summary>
				public string Key;

				public string Source;

				public string Destination;

				public string Value;

				public string Extra;

				public ScriptParameter()
				{
				}
		}
}
