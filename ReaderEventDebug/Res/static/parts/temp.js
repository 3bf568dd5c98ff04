plugins['EventDebug'] = { main: '{{{maintemplate}}}' };
