/*
 * Tracks which identifiers count as assigned during code checking, each with the expression nodes
 * that gave it its value. OnAssign records or replaces an entry, Copy forks the set, and Intersect
 * merges forks so only identifiers assigned in every one stay.
 */
using System.Collections.Generic;
using System.Linq;

namespace Compilers
{
	public class ChkAssignedId
	{
		public Identifier Id;
		public List<ExpressionNode> Nodes;
		public bool Used;

		public ChkAssignedId(Identifier Id, ExpressionNode Node, bool Used = false)
			: this(Id, new List<ExpressionNode> { Node }, Used)
		{ }
		public ChkAssignedId(Identifier Id, List<ExpressionNode> Nodes, bool Used = false)
		{
			this.Id = Id;
			this.Nodes = Nodes;
			this.Used = Used;
		}
	}

	public class CodeChkData
	{
		public List<ChkAssignedId> Vars;

		public ChkAssignedId GetId(Identifier Id)
		{
			foreach (ChkAssignedId CChkId in Vars)
			{
				if (CChkId.Id == Id)
				{
					return CChkId;
				}
			}
			return null;
		}

		public void ChkVars(IdContainer Container)
		{
			for (int i = 0; i < Vars.Count; i++)
			{
				if (!Container.IsSubContainer(Vars[i].Id.Container))
				{
					// Removing at i shifts the next entry into slot i, so i steps back to check
					// that entry too.
					Vars.RemoveAt(i);
					i--;
				}
			}
		}

		public bool IsAssigned(Identifier Id)
		{
			foreach (ChkAssignedId ChkId in Vars)
			{
				if (ChkId.Id == Id)
				{
					return true;
				}
			}
			return false;
		}

		public void OnAssign(CompilerState State, Identifier Id, ExpressionNode Node)
		{
			ChkAssignedId ChkId = GetId(Id);
			if (ChkId == null)
			{
				ChkId = new ChkAssignedId(Id, Node);
				Vars.Add(ChkId);
				return;
			}
			// A reassignment drops the earlier nodes and keeps only the latest one.
			ChkId.Nodes.Clear();
			ChkId.Nodes.Add(Node);
		}

		public CodeChkData()
		{
			Vars = new List<ChkAssignedId>();
		}

		public CodeChkData Copy()
		{
			CodeChkData Ret = new CodeChkData();
			// Only the list is new: both copies share the same ChkAssignedId objects, so OnAssign
			// on an entry present in both clears and refills one shared Nodes list.
			Ret.Vars.AddRange(Vars);
			return Ret;
		}
	}

	public static class CodeChkDataExtensions
	{
		public static CodeChkData Intersect(this IEnumerable<CodeChkData> Datas)
		{
			CodeChkData New = new CodeChkData();

			bool First = true;
			foreach (CodeChkData Data in Datas)
			{
				if (First)
				{
					New.Vars.AddRange(Data.Vars);
					First = false;
				}
				else
				{
					// Keeps only identifiers found in both the result so far and Data, in Data's
					// order, with Union joining their nodes without repeats and Used true only if
					// both were. For example, {x, y} then {y, z} gives {y}, and an empty input
					// gives an empty set.
					ChkAssignedId[] OldVars = New.Vars.ToArray();
					New.Vars.Clear();

					foreach (ChkAssignedId ChkId1 in Data.Vars)
					{
						foreach (ChkAssignedId ChkId2 in OldVars)
						{
							if (ChkId2.Id == ChkId1.Id)
							{
								List<ExpressionNode> List = ChkId2.Nodes.Union(ChkId1.Nodes).ToList();
								New.Vars.Add(new ChkAssignedId(ChkId1.Id, List, ChkId2.Used && ChkId1.Used));
								break;
							}
						}
					}
				}
			}
			return New;
		}
	}
}
