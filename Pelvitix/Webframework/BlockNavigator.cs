using System;
using System.Collections.Generic;

namespace Pelvitix.Webframework
{
  // This class provides basic object helpers for block navigator display.
  // The block navigator displays the text "<recordIndex1> to <recordIndex2> of <recordNum>",
  // and allows for example to scroll the table below with 20 records per block.
  // (hence the block size property - could also be 5 or whatever preferred)
  public class BlockNavigator
  {
    // the aim of these constants is to ease argument passing - and they can be string/int as well...
    public class ControlIdents
    {
      public const string BtnFirst = "btnFirst";
      public const string BtnPrev = "btnPrev";
      public const string BtnNext = "btnNext";
      public const string BtnLast = "btnLast";
    }
    
    // number of blocks to be displayed in the header: |<  <  [2] [3] [4] [5]  >  >|
    private const int NUM_BLOCKS = 4;
  
    private const int DEFAULT_ITEMS_PER_BLOCK = 20;
  
    private int _MaxBlock = 0;
    public int MaxBlock { get { return _MaxBlock; } }
    private int _NumListItems = 0;
    private int _ItemsPerBlock = 0;
    private int[] _BlockIndex = null;

    /// <summary>
    /// A value of zero or less makes SetListCount divide by zero or produce a wrong block count
    /// once items exist.
    /// </summary>
    public BlockNavigator(int itemsPerBlock)
    {
      _ItemsPerBlock = itemsPerBlock;
    }
    public BlockNavigator() : this(DEFAULT_ITEMS_PER_BLOCK) { }
    
    private int _Value = 0;
    public int Value { get { return _Value; } }
    public string WebId = "BlkNav";
    
    public void Clear(bool emptyList)
    // to be called if the list the block navigator refers to becomes empty after processing
    // if no new list is assigned later.
    // Consider this: clear() is called which not necessarily means that there are no list items,
    // as the list may be step-wise initialized: first clear, then setListCount()...
    {
      _MaxBlock = 1;
      // With emptyList true the current block becomes 1, otherwise 0, and 0 makes
      // GetCurrentStateText return an empty string.
      _Value = (emptyList ? 1 : 0);
      _NumListItems = 0;
      _BlockIndex = null;
    }

    /// <summary>
    /// When a block index array is given, its length replaces numListItems as the item count.
    /// </summary>
    public void SetListCount(int numListItems, int[] blockIndex = null)
    {
      Clear(true);
      _BlockIndex = blockIndex;
      if (blockIndex != null)
      {
        _NumListItems = blockIndex.Length;
      }
      else
      {
        _NumListItems = numListItems;
      }
      if (_NumListItems > 0)
      {
        // Rounds up. For example, 41 items at 20 per block gives (40 / 20) + 1 = 3 blocks; zero
        // items keeps the single block set by Clear.
        _MaxBlock = ((_NumListItems - 1) / _ItemsPerBlock) + 1;
      }
    }

    public void SetCurrentBlock(int recordIndex)
    // Determines the next block to navigate to (in terms of value = i)
    // see below - a block range is a subrange of records, where 20 records = 1 block
    {
      // A negative index, or one beyond the last item, leaves the current block unchanged.
      if (recordIndex >= 0)
      {
        for (int i = 1; i <= _MaxBlock; i++)
        {
          int minIdx, maxIdx;
          if (GetListRange(i, out minIdx, out maxIdx, true) && (recordIndex >= minIdx) && (recordIndex <= maxIdx))
          {
            _Value = i;
            return;
          }
        }
      }
    }

    public bool GetListRange(out int minIdx, out int maxIdx, bool combinedRows = false)
    // converts the indices of the block to item ranges (min record, max record),
    // based on the current block selected _Value
    // returns: false, if the expression (maxIdx >= minIdx) is false
    {
      return GetListRange(_Value, out minIdx, out maxIdx, combinedRows);
    }
    
    // converts the passed indices of the block to item ranges (min record, max record)
    // returns: false, if the expression (maxIdx >= minIdx) is false
    private bool GetListRange(int value, out int minIdx, out int maxIdx, bool combinedRows = false)
    {
      // Block numbers are 1-based. For example, block 3 at 20 per block covers items 40 to 59,
      // with the end clipped to the last item.
      int minIdxLocal = (value - 1) * _ItemsPerBlock;
      int maxIdxLocal = minIdxLocal + _ItemsPerBlock - 1;
      if (maxIdxLocal >= _NumListItems)
      {
        maxIdxLocal = _NumListItems - 1;
      }
      
      // The following block is bullshit, because the starting position
      // of each multi-line entry cannot always be computed properly.
      // The reason for that is the fact that there might have been a filter
      // applied to the list (e.g. filtering by title). Therefore we only
      // know about the start indices within the (unfiltered) list.
      if (_BlockIndex == null || !combinedRows || maxIdxLocal < minIdxLocal)
      {
        minIdx = minIdxLocal;
        maxIdx = maxIdxLocal;
      }
      else
      {
        maxIdx = _BlockIndex[maxIdxLocal];
        if (minIdxLocal == 0)
        {
          minIdx = 0;
        }
        else
        {
          minIdx = _BlockIndex[minIdxLocal - 1] + 1;
        }
      }
      // False when the block starts beyond the end of the list, for example block 0 or a block
      // past MaxBlock.
      return (maxIdxLocal >= minIdxLocal);
    }

    private int GetBlockRange(out int firstBlock, out int lastBlock)
    // returns the number of displayed block buttons
    // at output: firstBlock <= _Value <= lastBlock
    {
      if (_MaxBlock <= NUM_BLOCKS)
      {
        firstBlock = 1;
        lastBlock = _MaxBlock;
      }
      else
      {
        // Keeps the current block in the second slot of the window. With 10 blocks and value 5
        // this gives 3..6, and with value 10 it gives 7..10 after shifting back by 3.
        firstBlock = _Value - (NUM_BLOCKS - 2);
        lastBlock = firstBlock + NUM_BLOCKS - 1;
        int adjustBy = 0;
        if (firstBlock < 1)
        {
          adjustBy = 1 - firstBlock;
        }
        else
        if (lastBlock > _MaxBlock)
        {
          adjustBy = _MaxBlock - lastBlock;
        }
        firstBlock = firstBlock + adjustBy;
        lastBlock = lastBlock + adjustBy;
      }
      return lastBlock - firstBlock + 1;
    }

    public WebDataStructure GetCurrentState(List<WebDataStructure> resultList, bool visible, Translation tr, string parentId, string section)
    {
      int firstBlock, lastBlock;
      int numBlocks = GetBlockRange(out firstBlock, out lastBlock);
      WebDataStructure result = new WebDataStructure(resultList, DisplayType.BlockNav, WebId);
      // A single block shows no navigator, even when visible is requested.
      result.Visible = (visible && (numBlocks > 1));
      if (result.Visible)
      {
        result.Domain = new List<DomainValue>();
        DomainValue domVal = result.AddDomVal(ControlIdents.BtnFirst, "");
        // First and previous are disabled only at the left edge of the window, which is block 1
        // except when the value lies outside the window.
        if (_Value == firstBlock)
          domVal.Auxiliaries[AuxKeys.DISABLED] = "true";
        domVal = result.AddDomVal(ControlIdents.BtnPrev, "");
        if (_Value == firstBlock)
          domVal.Auxiliaries[AuxKeys.DISABLED] = "true";
        for (int i = firstBlock; i <= lastBlock; i++)
        {
          string iStr = Convert.ToString(i);
          domVal = result.AddDomVal(iStr, iStr);
          domVal.Selected = (i == _Value);
        }
        domVal = result.AddDomVal(ControlIdents.BtnNext, "");
        if (_Value == lastBlock)
          domVal.Auxiliaries[AuxKeys.DISABLED] = "true";
        domVal = result.AddDomVal(ControlIdents.BtnLast, "");
        if (_Value == lastBlock)
          domVal.Auxiliaries[AuxKeys.DISABLED] = "true";
      }
      if (parentId != null) result.Auxiliaries[AuxKeys.PARENT_ID] = parentId;
      if (section != null) result.Sections[section] = true;
      return result;
    }
    
    public string GetCurrentStateText(Translation tr)
    {
      if (_Value == 0) return String.Empty;
      int firstIdx, lastIdx;
      if (GetListRange(out firstIdx, out lastIdx))
      {
        // Positions are shown 1-based, so items 0..19 are shown as 1 to 20.
        return tr.Text("blkNavCnt", firstIdx + 1, lastIdx + 1, _NumListItems);
      }
      else
      {
        return tr.Text("blkNavEmptyList");
      }
    }
    
    public bool CheckNavRequest(List<WebDataStructure> resultlist, string action, string key, string value)
    {
      if ((action == Convert.ToString(Actions.Change)) && (key == WebId))
      {
        Navigate(value);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns true when a known button was pressed or a number was parsed, even if the value did
    /// not change. Parsed numbers are not checked against 1..MaxBlock.
    /// </summary>
    public bool Navigate(string destBlock)
    {
      bool result = false;
      int newValue;
      switch (destBlock)
      {
        case ControlIdents.BtnPrev:
          if (_Value > 1)
          {
            _Value--;
            result = true;
          }
          break;
        case ControlIdents.BtnNext:
          if (_Value < _MaxBlock)
          {
            _Value++;
            result = true;
          }
          break;
        case ControlIdents.BtnFirst:
          // First and last always report a change, even when already on that block.
          _Value = 1;
          result = true;
          break;
        case ControlIdents.BtnLast:
          _Value = _MaxBlock;
          result = true;
          break;
        default:
          if (Int32.TryParse(destBlock, out newValue))
          {
            _Value = newValue;
            result = true;
          }
          break;
      }
      return result;
    }
  }
}
