ret({"translatedText":"Thanks a lot","responseDetails":"","responseStatus":200});
