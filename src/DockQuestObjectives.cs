/*
 * Treats any quest with an "island:phase:0" or "island:dock:" requirement as a dock quest. Sync
 * collects the numbers for such a quest and passes them to Apply. Required amounts come from the
 * live dock terminal, or otherwise from the quest's authored amounts with fallbacks of 4, 4 and
 * 40. Deposited amounts and dock level come from the save. Apply rewrites the requirements into a
 * fixed coal, logs and coins list and reports whether anything changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Migrates both authored/stale dock quests to the unified dock ledger and keeps that
/// exact ledger reconciled with DockUpgradeTerminal's live material state.
/// </summary>
public static class DockQuestObjectives
{
	public static bool IsDockQuest(QuestSO quest)
	{
		return quest!=null && quest.requirements!=null && quest.requirements.Exists(r=>
			r!=null && r.itemId!=null && (r.itemId=="island:phase:0" || r.itemId.StartsWith("island:dock:")));
	}

	public static bool Sync(QuestSO quest)
	{
		// If there is no terminal instance, the dock held by DockManager is used.
		DockUpgradeTerminal dock=DockUpgradeTerminal.Instance!=null?DockUpgradeTerminal.Instance:
			DockManager.Instance?.dock;
		return Apply(quest,
			dock!=null?dock.coalRequired:AuthoredAmount(quest,"coal",4),
			dock!=null?dock.logsRequired:AuthoredAmount(quest,"logs",4),
			dock!=null?dock.coinsRequired:AuthoredAmount(quest,"coins",40),
			CardenSave.GetInt("Upgrades.Dock.Coal",0),CardenSave.GetInt("Upgrades.Dock.Logs",0),
			CardenSave.GetInt("Upgrades.Dock.Coins",0),
			QuestManager.HasCompletedQuest(quest) || CardenSave.GetInt("Upgrades.Dock.Level",0)
				>= (dock != null ? dock.level3Requirement : 2));
	}

	private static int AuthoredAmount(QuestSO quest,string resource,int fallback)
	{
		// Reads the quest's list as it is now, before Apply may rebuild it. A quest that still has
		// only phase ids therefore gets the fallback amount.
		return quest?.requirements?.Find(r=>r!=null && r.itemId=="island:dock:"+resource)?.requiredAmount??fallback;
	}

	public static bool Apply(QuestSO quest,int coalRequired,int logsRequired,int coinsRequired,
		int coal,int logs,int coins,bool consumed)
	{
		if(!IsDockQuest(quest))return false;
		bool changed=false;
		void Set(int index,int required,int deposited)
		{
			// Consumed quests show full progress; otherwise the deposit is clamped, so with 4
			// required, 6 deposited shows 4 and -1 shows 0.
			QuestRequirement r=quest.requirements[index];int amount=consumed?required:Mathf.Clamp(deposited,0,required);
			changed|=r.requiredAmount!=required||r.currentAmount!=amount;
			r.requiredAmount=required;r.currentAmount=amount;
		}
		// Only the count and the first id are checked. Any other shape is replaced with fresh
		// entries and always reported as changed.
		if(quest.requirements.Count!=3 || quest.requirements[0].itemId!="island:dock:coal")
		{
			quest.requirements=new List<QuestRequirement>{
				new QuestRequirement{itemId="island:dock:coal",requirementName="Coal"},
				new QuestRequirement{itemId="island:dock:logs",requirementName="Logs"},
				new QuestRequirement{itemId="island:dock:coins",requirementName="Coins"}
			};changed=true;
		}
		Set(0,coalRequired,coal);Set(1,logsRequired,logs);Set(2,coinsRequired,coins);
		return changed;
	}
}
