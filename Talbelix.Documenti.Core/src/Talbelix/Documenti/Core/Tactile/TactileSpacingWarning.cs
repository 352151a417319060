/*
 * Record linking a label to an optional other element, with a message.
 */
using System;
namespace Talbelix.Documenti.Core.Tactile{
public sealed record TactileSpacingWarning(Guid LabelId,Guid?OtherId,string Message);}
