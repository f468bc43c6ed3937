-- Rows of the central database for the example's items, as an earlier scan left them.
INSERT INTO [tblOneDriveSensitiveData] ([ProfileId], [SiteCollectionURL], [WebURL], [ListName], [ListItemId], [ListItemName], [AbsolutePath], [ObjectType], [ContentType]) VALUES
 (7, 'https://contoso.example/personal/alice', '/personal/alice', 'Documents', 1, 'payroll.txt', 'https://contoso.example/personal/alice/Documents/payroll.txt', 'File', 'SSN'),
 (7, 'https://contoso.example/personal/alice', '/personal/alice', 'Documents', 2, 'notes.txt', 'https://contoso.example/personal/alice/Documents/notes.txt', 'File', 'SSN'),
 (7, 'https://contoso.example/personal/alice', '/personal/alice', 'Documents', 3, 'photo.png', 'https://contoso.example/personal/alice/Documents/photo.png', 'File', 'SSN'),
 (7, 'https://contoso.example/personal/alice', '/personal/alice', 'Documents', 4, 'report.pdf', 'https://contoso.example/personal/alice/Documents/report.pdf', 'File', 'SSN'),
 (7, 'https://contoso.example/personal/alice', '/personal/alice', 'Documents', 5, 'old-name.txt', 'https://contoso.example/personal/alice/Documents/old-name.txt', 'File', 'SSN');
