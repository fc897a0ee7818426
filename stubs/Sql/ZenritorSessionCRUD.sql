-- The stored procedure ZenritorSessionCRUD(@action, @parameters) of the SQL Server stand-in, in SQLite.
-- @parameters is JSON; each statement runs only for its action.
SELECT json_object('Id', Id, 'Name', Name, 'SecondName', SecondName, 'MiddleName', MiddleName, 'Host', Host) AS Result
FROM Employee
WHERE @action = 'auth'
  AND UserName = json_extract(@parameters, '$.UserName')
  AND Password = json_extract(@parameters, '$.Password');

INSERT INTO Session (SessionId, EmployeeId, DialogInterlocutorPhone)
SELECT json_extract(@parameters, '$.SessionId'), json_extract(@parameters, '$.EmployeeId'), json_extract(@parameters, '$.DialogInterlocutorPhone')
WHERE @action = 'open';

UPDATE Session
SET PhoneReservationId = coalesce(json_extract(@parameters, '$.PhoneReservationId'), PhoneReservationId),
    DialogId = coalesce(json_extract(@parameters, '$.DialogId'), DialogId)
WHERE @action = 'update' AND SessionId = json_extract(@parameters, '$.SessionId');

UPDATE Session SET Closed = 1
WHERE @action = 'close' AND SessionId = json_extract(@parameters, '$.SessionId');
