/*
 * Defines small value sets for document-provider texts, message-box buttons and icons, alignment
 * and a binary-data command; several members are aliases that share another member's value.
 */
namespace Pelvitix.Webframework {
public enum DocProviderText
{
  Caption = 0,
  InitialText = 1,
  Finished = 2,
  Error = 3,
  Intro = InitialText
}

public enum MsgButtons
{
  Unknown = 0,
  Ok = 1,
  Yes = 2,
  No = 4,
  Cancel = 8,
  Close = 16,
  OK = Ok,
  /// <summary>
  /// Button values are distinct bits, so combinations OR them: OKCancel is 1|8 = 9 and YesNoCancel
  /// is 2|4|8 = 14.
  /// </summary>
  OKCancel = Ok | Cancel,
  YesNo = Yes | No,
  YesNoCancel = Yes | No | Cancel
}

public enum MsgIcons
{
  None = 0,
  Question = 1,
  Info = 2,
  Warning = 3,
  Error = 4,
  Information = Info,
  Exclamation = Warning
}

public enum AlignType
{
  Left = 0,
  Center = 1,
  Right = 2,
  Default = 3,
  right = Right,
  none = Default
}

/// <summary>
/// Functions of GetBinData.aspx, sent as its ACTION.
/// </summary>
public enum CommandFunction
{
  GetPictures = 1
}
}
