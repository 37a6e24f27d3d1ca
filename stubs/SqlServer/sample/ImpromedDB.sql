-- Sample Impromed database for the SQL Server stand-in. FIELD_DEFINITIONS names the phone columns
-- of CLIENTS so that every branch of the sync's mapping is taken: home, spouse, work, cell, fax,
-- five others for USERDEF1 to USERDEF5 (one with no user-defined name) and one more that no field
-- is left for.
CREATE TABLE FIELD_DEFINITIONS (TABLE_NAME TEXT, FIELD_NAME TEXT, USER_DEFINED_FIELD_NAME TEXT);
INSERT INTO FIELD_DEFINITIONS VALUES
    ('CLIENTS', 'HOME_PHONE', 'Home phone'),
    ('CLIENTS', 'PHONE_2', 'Spouse phone'),
    ('CLIENTS', 'WORK_PHONE', 'Work'),
    ('CLIENTS', 'CELL_PHONE', 'Mobile'),
    ('CLIENTS', 'FAX_NUMBER', 'Fax'),
    ('CLIENTS', 'PHONE_3', 'Emergency phone'),
    ('CLIENTS', 'PHONE_4', 'Barn phone'),
    ('CLIENTS', 'PHONE_5', 'Boarding phone'),
    ('CLIENTS', 'PHONE_6', 'Farm phone'),
    ('CLIENTS', 'PHONE_7', 'Pager phone'),
    ('CLIENTS', 'PHONE_8', NULL),
    ('CLIENTS', 'EMAIL', 'Email'),
    ('PATIENTS', 'OWNER_PHONE', 'Owner phone');
CREATE TABLE Clients (Client_Account_ID TEXT, First_Name TEXT, Last_name TEXT, Deleted INTEGER,
    HOME_PHONE TEXT, PHONE_2 TEXT, WORK_PHONE TEXT, CELL_PHONE TEXT, FAX_NUMBER TEXT, PHONE_3 TEXT,
    PHONE_4 TEXT, PHONE_5 TEXT, PHONE_6 TEXT, PHONE_7 TEXT, PHONE_8 TEXT, EMAIL TEXT);
INSERT INTO Clients VALUES
    ('1001', 'John', 'Smith', 0, '(770) 263-7111', '770-263-7112', '770.263.7113 ext 45', '404-555-0101',
     '770-263-7114', '678-555-0003', '678-555-0004', '678-555-0005', '678-555-0006', '678-555-0007',
     '678-555-0008', 'john@example.com'),
    ('1002', 'Mary', 'Jones', NULL, '404 555 0200', '', NULL, '+1 404 555 0201', 'none', NULL, NULL,
     NULL, NULL, NULL, NULL, NULL),
    ('1003', 'Old', 'Client', 1, '770-263-7300', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, NULL),
    ('  ', 'No', 'Account', 0, '770-263-7400', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, NULL);
