/*
 * Checks that ContractSerialization turns contract objects into UTF-8 JSON bytes and back. A
 * request must leave its unset members out of the JSON entirely. A nested reply must keep its
 * patient, encounter, char and long values through the round trip. A null object must serialize to
 * a null string.
 */
using System;
using System.Text;
using ObnoRa.Client.Classes;
using Xunit;

namespace DraneRia.Tests
{
    public class ContractSerializationTests
    {
        [Fact]
        public void RequestAndNestedReplyGoToJsonBytesAndBack()
        {
            var request = new AuthenticateRequest { AuthString = "dXNlcgpwYXNz", ViewerVersion = "1.0" };
            byte[] bytes = ContractSerialization.SerializeObject(request);
            string json = Encoding.UTF8.GetString(bytes);
            // Unset members do not appear in the JSON at all, not even as null, and they come back
            // as null after the round trip.
            Assert.DoesNotContain("TwoFACode", json);
            Assert.DoesNotContain("NewAuthString", json);
            var back = ContractSerialization.DeserializeObject<AuthenticateRequest>(bytes);
            Assert.Equal("dXNlcgpwYXNz", back.AuthString);
            Assert.Equal("1.0", back.ViewerVersion);
            Assert.Null(back.TwoFACode);

            var reply = new SearchListData
            {
                Worklist = new[]
                {
                    new WorkListItem
                    {
                        Patient = new Patient { Id = 7, LastName = "Doe", Gender = 'F', DateOfBirth = new DateTime(1970, 5, 1) },
                        Current = new Encounter { Id = 42, PatientId = 7 },
                        FileCheckSum = 123456789012L
                    }
                }
            };
            var list = ContractSerialization.DeserializeObject<SearchListData>(ContractSerialization.SerializeObject(reply));
            // Staffs was never set, so it stays null after the round trip.
            Assert.Null(list.Staffs);
            var item = Assert.Single(list.Worklist);
            Assert.Equal("Doe", item.Patient.LastName);
            Assert.Equal('F', item.Patient.Gender);
            Assert.Equal(42, item.Current.Id);
            // 123456789012 is larger than int's 2147483647, so this check proves the checksum
            // keeps all 64 bits.
            Assert.Equal(123456789012L, item.FileCheckSum);
            Assert.Null(ContractSerialization.SerializeObjectStr(null));
        }
    }
}
