// Stand-in for the Exchange web-service proxy (generated from a service that can't be had here):
// the types the part uses. FindItem answers from the mailbox file that the environment variable
// EXCHANGE_MAILBOX_FILE names (JSON: userName, password, items), checking the user and password
// and returning the calendar items inside the view's range, at most MaxEntriesReturned.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.Json;

namespace ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS
{
    public class ExchangeServicePortTypeClient
    {
        /// <summary>
        /// The binding and address are ignored and no call leaves the process, unlike the generated
        /// client, which sends each request to the address.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
        }

        public ClientCredentials ClientCredentials { get; } = new();

        public FindItemResponse FindItem(FindItemRequest request)
        {
            var mailbox = JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(Environment.GetEnvironmentVariable("EXCHANGE_MAILBOX_FILE")!),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var credentials = ClientCredentials.UserName;
            // Wrong credentials give an ErrorAccessDenied message here, while the real service
            // refuses the call with HTTP 401 and the client throws.
            if (credentials.UserName != mailbox.UserName || credentials.Password != mailbox.Password)
                return Respond(new ResponseMessageType
                {
                    ResponseClass = ResponseClassType.Error,
                    ResponseCode = ResponseCodeType.ErrorAccessDenied,
                    MessageText = "The user name or password is incorrect."
                });

            var view = (CalendarViewType)request.FindItem.Item;
            var items = mailbox.Items.Where(i => i.Start < view.EndDate && i.End > view.StartDate).OrderBy(i => i.Start);
            return Respond(new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Success,
                ResponseCode = ResponseCodeType.NoError,
                RootFolder = new FindItemParentType
                {
                    Item = new ArrayOfRealItemsType
                    {
                        Items = (view.MaxEntriesReturnedSpecified ? items.Take(view.MaxEntriesReturned) : items).ToArray<ItemType>()
                    }
                }
            });
        }

        static FindItemResponse Respond(ResponseMessageType message) => new()
        {
            FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } }
        };

        class Mailbox
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public CalendarItemType[] Items { get; set; } = [];
        }
    }

    public enum DateTimePrecisionType { Seconds, Milliseconds }

    public class FindItemRequest
    {
        public FindItemRequest(object impersonation, object securityContext, object mailboxCulture, object serverVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }

        public DateTimePrecisionType DateTimePrecision { get; }
        public FindItemType FindItem { get; }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public object Item { get; set; }
    }

    public class BaseFolderIdType
    {
    }

    public enum DistinguishedFolderIdNameType { calendar }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum ItemQueryTraversalType { Shallow }

    public enum DefaultShapeNamesType { Default }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public enum ResponseClassType { Success, Warning, Error }

    public enum ResponseCodeType { NoError, ErrorAccessDenied }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public ResponseCodeType ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
