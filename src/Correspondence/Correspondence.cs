/*
 * Holds what was extracted from a recognized letter: the source document, the sending
 * organization's details, its outgoing number and date, lists of addressees and senders, and one
 * executor contact. Addressee and sender entries carry the same three fields but are separate
 * types.
 */
using System.Collections.Generic;
using Cyriren.AI.OCR.Documents;

namespace Cyriren.AI.OCR.Correspondence;

public record Correspondence
{
	public Document RecognizedDocument { get; set; }
	public string SenderOrganization { get; set; }
	public string OrgPhone { get; set; }
	public string Inn { get; set; }
	public string Kpp { get; set; }
	public string OrgMail { get; set; }
	public string Location { get; set; }
	public string SenderNumber { get; set; }
	public string SenderDate { get; set; }
	/// <summary>
	/// Addressee and Sender start as null, so a list must be assigned before entries are added.
	/// </summary>
	public List<CorrespondenceAddressee> Addressee { get; set; }
	public List<CorrespondenceSender> Sender { get; set; }
	/// <summary>
	/// Executor is created with the record and has no setter, so it is never null and is filled
	/// through its own properties.
	/// </summary>
	public CorrespondenceExecutor Executor { get; } = new CorrespondenceExecutor();
}

public class CorrespondenceAddressee
{
	public string Name { get; set; }
	public string JobTitle { get; set; }
	public string Org { get; set; }
}

public class CorrespondenceSender
{
	public string Name { get; set; }
	public string JobTitle { get; set; }
	public string Org { get; set; }
}

public class CorrespondenceExecutor
{
	public string Name { get; set; }
	public string Phone { get; set; }
	public string Email { get; set; }
}
