/*
 * Holds up to 20 Item references in a private list, and AddItem returns false once every slot is
 * taken.
 */
using System.Collections.Generic;
using UnityEngine;
 
public class Inventory : MonoBehaviour
{
    public const int MaxSlots = 20;
    private readonly List<Item> items = new List<Item>();
    public bool AddItem(Item it)
    {
        if (items.Count >= MaxSlots) return false;
        items.Add(it); Debug.Log($"[Inv] {it.name} toegevoegd."); return true;
    }
}
public class Item : MonoBehaviour { }
