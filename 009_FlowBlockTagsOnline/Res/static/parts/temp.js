plugins['TagsOnline'] = { main: '{{{maintemplate}}}' };
