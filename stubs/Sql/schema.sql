-- Schema of the SQL Server stand-in's database (SQLite, in memory), with one seeded employee.
CREATE TABLE Employee (
    Id INTEGER PRIMARY KEY,
    UserName TEXT NOT NULL UNIQUE,
    Password TEXT NOT NULL,
    Name TEXT NOT NULL,
    SecondName TEXT,
    MiddleName TEXT,
    Host TEXT NOT NULL DEFAULT '127.0.0.1'
);

CREATE TABLE Session (
    SessionId TEXT PRIMARY KEY,
    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id),
    DialogInterlocutorPhone TEXT,
    PhoneReservationId TEXT,
    DialogId TEXT,
    Closed BIT NOT NULL DEFAULT 0
);

INSERT INTO Employee (Id, UserName, Password, Name, SecondName, MiddleName)
VALUES (1, 'operator', 'secret', 'Иван', 'Петров', 'Сергеевич');
