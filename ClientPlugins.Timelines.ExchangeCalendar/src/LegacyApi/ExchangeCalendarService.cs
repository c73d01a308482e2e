/*
 * Fetches calendar items for one account from Exchange Online through the EWS SOAP service. The
 * public method builds an HTTPS binding with Basic credentials and a calendar view bounded by the
 * given dates, then passes both to the private helper. The helper runs a shallow FindItem on the
 * calendar folder and either returns the items or throws on a non-success response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

        var binding = new BasicHttpBinding
        {
            Security =
            {
                Mode = BasicHttpSecurityMode.Transport,
                Transport = { ClientCredentialType = HttpClientCredentialType.Basic }
            }
        };

        var endpoint = new EndpointAddress(url);

        var client = new ExchangeServicePortTypeClient(binding, endpoint);
        client.ClientCredentials.UserName.UserName = username;
        client.ClientCredentials.UserName.Password = password;

        // MaxEntriesReturnedSpecified must be true, or the serializer leaves the 1024 cap out of
        // the request.
        var viewType = new CalendarViewType { StartDate = from, EndDate = to, MaxEntriesReturned = 1024, MaxEntriesReturnedSpecified = true };
        return GetCalendarItemsInRange(client, viewType);

    }

    private static IEnumerable<CalendarItemType> GetCalendarItemsInRange(ExchangeServicePortTypeClient client, CalendarViewType viewType)
    {
        var findItemType = new FindItemType();

        // A single parent folder is queried; its id is set to the calendar folder once the request
        // is built.
        findItemType.ParentFolderIds = new BaseFolderIdType[1];
        findItemType.ParentFolderIds[0] = new DistinguishedFolderIdType();

        var itemShape = new ItemResponseShapeType();
        itemShape.BaseShape = DefaultShapeNamesType.Default;

        findItemType.Traversal = ItemQueryTraversalType.Shallow;
        findItemType.ItemShape = itemShape;
        findItemType.Item = viewType;

        ((DistinguishedFolderIdType)findItemType.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

        // Only the date-time precision argument is set, to seconds; the other header arguments are
        // null.
        var result = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemType));

        // The request targets one folder, so only the first response message is checked.
        if (result.FindItemResponse1.ResponseMessages.Items[0].ResponseClass == ResponseClassType.Success)
        {
            var actualResult = (ArrayOfRealItemsType)((FindItemResponseMessageType)result.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // A successful search with no matches leaves Items null, so an empty array is returned
            // instead.
            if (actualResult.Items == null)
            {
                return new CalendarItemType[0];
            }

            // Cast is lazy, so a non-calendar item would only throw when the caller enumerates.
            return actualResult.Items.Cast<CalendarItemType>();

        }

        throw new Exception(String.Format("Failed to get calendar items. Error {0} ({1}).", result.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, result.FindItemResponse1.ResponseMessages.Items[0].MessageText));
    }

}
